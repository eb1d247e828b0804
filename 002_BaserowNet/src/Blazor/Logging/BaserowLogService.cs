/*
 * Sends application log entries to a Baserow table and reads them back, using settings from the
 * Logging:BaserowLogging configuration section. LogAsync first checks the level against the
 * configured minimum. It then needs the LogLevel field's select options, which
 * GetLogLevelOptionsAsync takes from memory, then browser localStorage, then the Baserow field
 * list, caching what it finds. The level is matched to one of those options, the entry gets the
 * user agent and URL added, and SendLogWithRetryAsync sends it, retrying only on network-like
 * failures with growing delays. Without a JS runtime the localStorage layer is skipped and the
 * user agent falls back to a fixed string.
 */
using Baserow.Net.Abstractions;
using Baserow.Net.Models;
using Baserow.Net.Models.Log;
using Baserow.Net.Models.References;
using Baserow.Net.Utils;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Baserow.Net.Blazor.Logging
{
    public class BaserowLogService
    {
        private readonly IBaserowService? _baserowService;
        private readonly IConfiguration? _configuration;
        private readonly NavigationManager? _navigationManager;
        private readonly IJSRuntime? _jsRuntime;
        private readonly bool _isEnabled;
        private readonly LogLevel _minimumLevel;
        /// <summary>
        /// Null when LogTableId is missing; IsEnabled and every Baserow call depend on it having a
        /// value.
        /// </summary>
        private readonly int? _logTableId;
        /// <summary>
        /// Counts total attempts per entry, not extra retries: with the default 3,
        /// CreateRowTypedAsync is tried at most three times.
        /// </summary>
        private readonly int _maxRetries;
        private readonly int _retryDelaySeconds;
        
        // Cache for SelectOptions
        private List<SelectOption>? _cachedLogLevelOptions;
        /// <summary>
        /// localStorage key under which the option list is kept as JSON; shared by the read, save
        /// and clear methods below.
        /// </summary>
        private const string LOGLEVEL_OPTIONS_CACHE_KEY = "baserow_loglevel_options";

        public BaserowLogService(
            IBaserowService? baserowService,
            IConfiguration configuration,
            NavigationManager? navigationManager = null,
            IJSRuntime? jsRuntime = null)
        {
            _baserowService = baserowService;
            _configuration = configuration;
            _navigationManager = navigationManager;
            _jsRuntime = jsRuntime;
            // A missing Enabled key reads as false, so Baserow logging stays off until it is set;
            // MinimumLevel defaults to Warning, MaxRetries to 3 and RetryDelaySeconds to 5.
            _isEnabled = _configuration.GetValue<bool>("Logging:BaserowLogging:Enabled");
            _minimumLevel = _configuration.GetValue<LogLevel>("Logging:BaserowLogging:MinimumLevel", LogLevel.Warning);
            _logTableId = _configuration.GetValue<int?>("Logging:BaserowLogging:LogTableId");
            _maxRetries = _configuration.GetValue<int>("Logging:BaserowLogging:MaxRetries", 3);
            _retryDelaySeconds = _configuration.GetValue<int>("Logging:BaserowLogging:RetryDelaySeconds", 5);
        }

        /// <summary>
        /// Needs both the Enabled flag and a table id; if either is missing, every log call becomes
        /// a no-op returning false.
        /// </summary>
        public bool IsEnabled => _isEnabled && _logTableId.HasValue;

        public bool ShouldLog(LogLevel logLevel)
        {
            // Compares by enum order: with the default Warning minimum, Information (2) is
            // rejected and Error (4) accepted.
            return IsEnabled && logLevel >= _minimumLevel;
        }

        /// <summary>
        /// Returns false when the entry is filtered out, when no select options are available or
        /// when no option matches the level; otherwise it returns the send result.
        /// </summary>
        public async Task<bool> LogAsync(
            LogLevel logLevel,
            string category,
            string message,
            Exception? exception = null,
            string user = "Unknown")
        {
            if (!ShouldLog(logLevel) || !_logTableId.HasValue)
                return false;

            // Check if SelectOptions are available before attempting to log
            var availableOptions = await GetLogLevelOptionsAsync();
            if (!availableOptions.Any())
            {
                // SelectOptions not available - don't attempt to log to Baserow
                return false;
            }

            var userInfo = await GetUserAgentAsync();
            var currentUrl = GetCurrentUrlAsync();
            // Example: category "Auth" with no JS runtime gives the source "Auth - Blazor
            // WebAssembly Client".
            var source = category + " - " + userInfo;

            // This second options lookup is served from the memory cache filled just above;
            // matching is by option text against the enum name.
            var selectOption = await GetSelectOptionForLogLevelAsync(logLevel);
            if (selectOption is null)
            {
                // Specific LogLevel not found - don't attempt to log to Baserow
                return false;
            }
            
            // The current URL goes into User only when the caller passes a null or empty user, so
            // the default "Unknown" keeps it out. Timestamp and CreatedOn come from two separate
            // UtcNow reads.
            var logEntry = new LogDTO
            {
                LogLevel = selectOption,
                Timestamp = DateTime.UtcNow,
                Source = source,
                Message = message,
                Stacktrace = exception?.ToString() ?? string.Empty,
                User = !string.IsNullOrEmpty(user) ? user : currentUrl,
                CreatedOn = DateTime.UtcNow
            };

            return await SendLogWithRetryAsync(logEntry);
        }

        /// <summary>
        /// Returns the table's rows as LogDTO, newest Timestamp first; a missing table id, a null
        /// result or any exception gives an empty list instead of an error.
        /// </summary>
        public async Task<List<LogDTO>> GetLogsFromBaserowAsync()
        {
            if (!_logTableId.HasValue)
                return new List<LogDTO>();

            try
            {
                var logsPaged = await _baserowService?.GetRowsTypedAsync<LogDTO>(_logTableId.Value);
                return logsPaged?.Results.OrderByDescending(l => l.Timestamp).ToList() ?? new List<LogDTO>();
            }
            catch
            {
                return new List<LogDTO>();
            }
        }

        /// <summary>
        /// Result is true on success and also when the failure is judged not retryable. It is false
        /// only after the last retryable failure, or when no attempt runs because MaxRetries is 0
        /// or less.
        /// </summary>
        private async Task<bool> SendLogWithRetryAsync(LogDTO logEntry)
        {
            if (!_logTableId.HasValue)
                return false;

            var attempt = 1;
            
            while (attempt <= _maxRetries)
            {
                try
                {
                    await _baserowService?.CreateRowTypedAsync<LogDTO>(_logTableId.Value, logEntry);
                    return true;
                }
                catch (Exception ex)
                {
                    // Check if this is an exception that should not be retried
                    if (!ShouldRetryException(ex))
                    {
                        // For serialization or other internal errors, don't retry
                        return true; // Prevent circular calls
                    }

                    if (attempt == _maxRetries)
                    {
                        return false;
                    }
                    // Delay grows linearly: with the defaults, failures on attempts 1 and 2 wait 5
                    // s and 10 s, and a failure on attempt 3 returns false without waiting.
                    await Task.Delay(TimeSpan.FromSeconds(_retryDelaySeconds * attempt));
                }
                attempt++;
            }
            return false;
        }

        /// <summary>
        /// Retryable means an HTTP, cancellation or timeout exception type, or any message
        /// containing "network", "timeout" or "connection" in any casing; anything else ends the
        /// loop at once.
        /// </summary>
        private bool ShouldRetryException(Exception ex)
        {
            // Only retry network-related exceptions
            return ex is HttpRequestException || 
                   ex is TaskCanceledException || 
                   ex is OperationCanceledException ||
                   ex is TimeoutException ||
                   (ex is InvalidOperationException && ex.Message.Contains("network")) ||
                   ex.Message?.Contains("network", StringComparison.OrdinalIgnoreCase) == true ||
                   ex.Message?.Contains("timeout", StringComparison.OrdinalIgnoreCase) == true ||
                   ex.Message?.Contains("connection", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Reads navigator.userAgent through JS eval; with no JS runtime the fixed client label is
        /// used, and any interop failure gives "Unknown".
        /// </summary>
        private async Task<string> GetUserAgentAsync()
        {
            try
            {
                if (_jsRuntime != null)
                {
                    return await _jsRuntime.InvokeAsync<string>("eval", "navigator.userAgent");
                }
                return "Blazor WebAssembly Client";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Runs synchronously and falls back to "Unknown" when no NavigationManager was supplied or
        /// reading Uri throws.
        /// </summary>
        private string GetCurrentUrlAsync()
        {
            try
            {
                return _navigationManager?.Uri ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Gets the SelectOptions for the LogLevel field from the Baserow table
        /// Implements multi-layer caching: memory -> browser -> Baserow API
        /// </summary>
        public async Task<List<SelectOption>> GetLogLevelOptionsAsync()
        {
            // 1. Memory Cache (fastest)
            if (_cachedLogLevelOptions != null)
                return _cachedLogLevelOptions;

            // 2. Browser Cache (LocalStorage)
            var cachedInBrowser = await GetFromBrowserCacheAsync();
            // Browser data moves into memory only when it is non-empty, so the memory cache holds
            // either null or a non-empty list.
            if (cachedInBrowser != null && cachedInBrowser.Any())
            {
                _cachedLogLevelOptions = cachedInBrowser;
                return _cachedLogLevelOptions;
            }

            // 3. Load from Baserow API (final fallback)
            var options = await LoadLogLevelOptionsFromBaserowAsync();
            if (options != null && options.Any())
            {
                _cachedLogLevelOptions = options;
                // Save to browser cache for future sessions
                await SaveToBrowserCacheAsync(options);
                return _cachedLogLevelOptions;
            }
            else
            {
                // SelectOptions don't exist in Baserow (or could not be loaded yet, e.g. before
                // sign-in) - clear all caches, so the next call loads them again
                await ClearSelectOptionsCache();
                return new List<SelectOption>();
            }
        }

        /// <summary>
        /// Gets the SelectOption that corresponds to the given LogLevel
        /// </summary>
        public async Task<SelectOption?> GetSelectOptionForLogLevelAsync(LogLevel logLevel)
        {
            var options = await GetLogLevelOptionsAsync();
            if (!options.Any())
                return null; // SelectOptions not available

            // Example: with options "Warning" and "Error", LogLevel.Error returns the "Error"
            // option; a level with no option returns null, which makes LogAsync skip the entry.
            return options.FirstOrDefault(o => 
                string.Equals(o.Value, logLevel.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        #region Browser Cache Methods

        /// <summary>
        /// Loads SelectOptions from browser localStorage
        /// </summary>
        private async Task<List<SelectOption>?> GetFromBrowserCacheAsync()
        {
            if (_jsRuntime == null)
                return null;

            try
            {
                var cachedJson = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", LOGLEVEL_OPTIONS_CACHE_KEY);
                
                if (!string.IsNullOrEmpty(cachedJson))
                {
                    // Entries are read in the SelectOptionCache shape and copied into new
                    // SelectOption objects; malformed JSON lands in the catch and returns null.
                    var cachedOptions = JsonSerializer.Deserialize<List<SelectOptionCache>>(cachedJson);
                    if (cachedOptions != null)
                    {
                        return cachedOptions.Select(c => new SelectOption 
                        { 
                            Id = c.Id, 
                            Value = c.Value, 
                            Color = c.Color 
                        }).ToList();
                    }
                }
            }
            catch
            {
                // If localStorage fails, return null to trigger Baserow API call
            }

            return null;
        }

        /// <summary>
        /// Saves SelectOptions to browser localStorage
        /// </summary>
        private async Task SaveToBrowserCacheAsync(List<SelectOption> options)
        {
            if (_jsRuntime == null)
                return;

            try
            {
                // Only Id, Value and Color are copied into the cache shape, so no other
                // SelectOption data is stored in the browser.
                var cacheData = options.Select(o => new SelectOptionCache
                {
                    Id = o.Id,
                    Value = o.Value,
                    Color = o.Color
                }).ToList();

                var json = JsonSerializer.Serialize(cacheData);
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", LOGLEVEL_OPTIONS_CACHE_KEY, json);
            }
            catch
            {
                // If localStorage save fails, silently continue - SelectOptions are still cached in memory
            }
        }

        /// <summary>
        /// Clears SelectOptions from memory and browser cache
        /// </summary>
        public async Task ClearSelectOptionsCache()
        {
            _cachedLogLevelOptions = null;
            
            if (_jsRuntime != null)
            {
                try
                {
                    await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", LOGLEVEL_OPTIONS_CACHE_KEY);
                }
                catch
                {
                    // Ignore localStorage errors
                }
            }
        }

        #endregion

        /// <summary>
        /// Loads SelectOptions from Baserow API (final fallback)
        /// </summary>
        private async Task<List<SelectOption>?> LoadLogLevelOptionsFromBaserowAsync()
        {
            if (!_logTableId.HasValue)
                return null;

            try
            {
                var fields = await _baserowService?.GetFieldsAsync(_logTableId.Value);
                // The field is found by the name "LogLevel" in any casing; a missing field, or one
                // without select options, returns null, which the caller treats as no options.
                var logLevelField = fields.FirstOrDefault(f => string.Equals(f.Name, "LogLevel", StringComparison.OrdinalIgnoreCase));

                if (logLevelField != null && logLevelField.SelectOptions.HasValue)
                {
                    return BaserowTypeConverter.ConvertToSelectOptionList(logLevelField.SelectOptions.Value);
                }
                return null;
            }
            catch
            {
                // Fail silently and return null.
                // The calling code will handle the safe return.
                return null;
            }
        }

    }

    // Helper class for JSON cache serialization
    internal class SelectOptionCache
    {
        /// <summary>
        /// Mirrors the three SelectOption properties kept in localStorage; the empty-string
        /// defaults keep Value and Color non-null when the JSON leaves them out.
        /// </summary>
        public int Id { get; set; }
        public string Value { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
    }
}
