/*
 * Sends each log call to two destinations in order: always to the browser cache first, then to the
 * Baserow table when that service's level filter allows it. Reads come separately from either
 * store, and only the browser store can be cleared here.
 */
using Baserow.Net.Blazor.Logging.Models;
using Baserow.Net.Models.Log;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Baserow.Net.Blazor.Logging
{
    public class LoggingCoordinator
    {
        private readonly BrowserCacheLogService _browserCacheService;
        private readonly BaserowLogService _baserowLogService;

        public LoggingCoordinator(BrowserCacheLogService browserCacheService, BaserowLogService baserowLogService)
        {
            _browserCacheService = browserCacheService;
            _baserowLogService = baserowLogService;
        }

        public async Task LogAsync(LogLevel level, string source, string message, Exception exception = null, string user = "Unknown")
        {
            // Always save to browser storage first
            await _browserCacheService.AddLogAsync(level, source, message, exception, user);
            
            // Then try to send to Baserow if configured and log level meets threshold
            if (_baserowLogService.ShouldLog(level))
            {
                // The Baserow result is discarded, so a skipped or failed send leaves the browser
                // entry as it is; its SentToBaserow flag is not set here.
                await _baserowLogService.LogAsync(level, source, message, exception, user);
            }
        }

        public async Task<List<LogEntry>> GetBrowserLogsAsync()
        {
            return await _browserCacheService.GetLogsAsync();
        }

        public async Task<List<LogDTO>> GetBaserowLogsAsync()
        {
            return await _baserowLogService.GetLogsFromBaserowAsync();
        }

        public async Task ClearBrowserLogsAsync()
        {
            await _browserCacheService.ClearLogsAsync();
        }
    }
}
