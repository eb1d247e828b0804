using Baserow.Net.Blazor.Logging.Models;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Baserow.Net.Blazor.Logging
{
    /// <summary>
    /// Keeps recent logs in memory, mirrors them to localStorage under "baserow_logs", and echoes
    /// each one to the browser console.
    /// </summary>
    public class BrowserCacheLogService
    {
        private readonly IJSRuntime _jsRuntime;
        private const string STORAGE_KEY = "baserow_logs";
        private const int MAX_CACHE_SIZE = 1000; // Maximum number of logs to store locally
        
        // Memory cache for performance
        private readonly List<LogEntry> _cachedLogs = new();
        /// <summary>
        /// Ids count up per instance. They are raised past the stored maximum only when storage is
        /// loaded.
        /// </summary>
        private int _nextId = 1;

        public BrowserCacheLogService(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        /// <summary>
        /// Retrieves all logs from browser storage
        /// </summary>
        public async Task<List<LogEntry>> GetLogsAsync()
        {
            // Storage is read only while the memory list is empty. AddLogAsync reads it the same
            // way first, so the next save keeps the older stored logs.
            if (_cachedLogs.Count == 0)
            {
                await LoadFromBrowserStorageAsync();
            }
            
            return _cachedLogs.OrderByDescending(l => l.Timestamp).ToList();
        }

        /// <summary>
        /// Saves a log entry to browser storage
        /// </summary>
        public async Task AddLogAsync(LogLevel level, string source, string message, Exception exception = null, string user = "Unknown")
        {
            if (_cachedLogs.Count == 0)
            {
                await LoadFromBrowserStorageAsync();
            }

            var logEntry = new LogEntry
            {
                Id = _nextId++,
                Level = level,
                Timestamp = DateTime.UtcNow,
                Source = source,
                Message = message,
                Exception = exception?.ToString(),
                User = user,
                SentToBaserow = false
            };

            _cachedLogs.Add(logEntry);
            
            // Always log to console
            await LogToConsoleAsync(logEntry);
            
            // Maintain cache size limit
            if (_cachedLogs.Count > MAX_CACHE_SIZE)
            {
                // Removes the oldest entries beyond 1000. For example, with 1001 entries, the
                // single oldest one is dropped.
                var logsToRemove = _cachedLogs.OrderBy(l => l.Timestamp).Take(_cachedLogs.Count - MAX_CACHE_SIZE).ToList();
                foreach (var log in logsToRemove)
                {
                    _cachedLogs.Remove(log);
                }
            }
            
            // The whole list is rewritten on every add, up to 1000 entries.
            await SaveToBrowserStorageAsync();
        }

        /// <summary>
        /// Marks a log as successfully sent to Baserow
        /// </summary>
        public async Task MarkAsSentToBaserowAsync(int logId)
        {
            var log = _cachedLogs.FirstOrDefault(l => l.Id == logId);
            if (log is not null)
            {
                log.SentToBaserow = true;
                await SaveToBrowserStorageAsync();
            }
        }

        /// <summary>
        /// Clears all cached logs
        /// </summary>
        public async Task ClearLogsAsync()
        {
            _cachedLogs.Clear();
            // Unlike the other storage calls, this one is not wrapped, so JS errors reach the
            // caller.
            await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", STORAGE_KEY);
        }

        /// <summary>
        /// Logs to browser console with appropriate styling
        /// </summary>
        private async Task LogToConsoleAsync(LogEntry logEntry)
        {
            try
            {
                var consoleMethod = logEntry.Level switch
                {
                    LogLevel.Error or LogLevel.Critical => "error",
                    LogLevel.Warning => "warn",
                    LogLevel.Information => "info",
                    LogLevel.Debug => "debug",
                    _ => "log"
                };
                
                var formattedMessage = $"[{logEntry.Timestamp:HH:mm:ss}] [{logEntry.Level}] {logEntry.Source}: {logEntry.Message}";
                
                await _jsRuntime.InvokeVoidAsync($"console.{consoleMethod}", formattedMessage);
                
                // Also log exception details if available
                if (!string.IsNullOrEmpty(logEntry.Exception))
                {
                    await _jsRuntime.InvokeVoidAsync("console.error", "Exception details:", logEntry.Exception);
                }
            }
            catch
            {
                // If console logging fails, continue silently
            }
        }

        /// <summary>
        /// Loads logs from browser localStorage
        /// </summary>
        private async Task LoadFromBrowserStorageAsync()
        {
            try
            {
                var storageJson = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", STORAGE_KEY);
                if (!string.IsNullOrEmpty(storageJson))
                {
                    var storedLogs = JsonSerializer.Deserialize<List<LogEntry>>(storageJson) ?? new List<LogEntry>();
                    _cachedLogs.Clear();
                    _cachedLogs.AddRange(storedLogs);
                    
                    // Update next ID to avoid conflicts
                    if (_cachedLogs.Count > 0)
                    {
                        // Continues numbering after the highest stored id. With stored ids 1..40,
                        // the next id is 41.
                        _nextId = _cachedLogs.Max(l => l.Id) + 1;
                    }
                }
            }
            catch
            {
                // Ignore storage errors - continue with empty cache
            }
        }

        /// <summary>
        /// Saves logs to browser localStorage
        /// </summary>
        private async Task SaveToBrowserStorageAsync()
        {
            try
            {
                var json = JsonSerializer.Serialize(_cachedLogs);
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", STORAGE_KEY, json);
            }
            catch
            {
                // Ignore storage errors - the cached logs in memory will still work
            }
        }

    }
}
