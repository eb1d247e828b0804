/*
 * Records application log entries in a bounded in-memory queue and copies that queue to browser
 * session storage through JavaScript helpers that InitializeAsync installs with eval. Every public
 * method awaits InitializeAsync first, so the first call of any of them installs the helpers and
 * reloads the stored entries. If interop fails, the buffer keeps working in memory only. LogAsync
 * appends an entry, drops the oldest ones past the configured cap and rewrites the whole stored
 * copy. DownloadLogsAsync turns a snapshot of the buffer into a text file that the browser
 * downloads.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace Baserow.Net.Blazor.Logging
{
    /// <summary>
    /// Keeps the most recent entries in memory and mirrors the whole buffer into session storage
    /// under "dalnovan_app_logs".
    /// </summary>
    public class ClientLogService
    {
        private readonly IJSRuntime jsRuntime;
        /// <summary>
        /// Oldest entries sit at the front, so each trim with TryDequeue removes the oldest first.
        /// </summary>
        private readonly ConcurrentQueue<LogEntry> memoryBuffer = new();
        /// <summary>
        /// Cap on buffered entries, 1000 when the configuration key is absent. A value of zero or
        /// less makes each trim empty the buffer.
        /// </summary>
        private readonly int maxLogEntries;
        private bool isStorageInitialized;

        /// <summary>
        /// Stored as JSON in session storage and read back on load, so its property names form the
        /// stored format. The exception is kept as its ToString text so that it survives the round
        /// trip.
        /// </summary>
        public class LogEntry
        {
            public DateTime Timestamp { get; set; }
            public LogLevel Level { get; set; }
            public required string Category { get; set; }
            public required string Message { get; set; }
            public string? Exception { get; set; }
        }

        public ClientLogService(IJSRuntime jsRuntime, IConfiguration configuration)
        {
            this.jsRuntime = jsRuntime;
            maxLogEntries = configuration.GetValue("MelmeVel:Logging:MaxBrowserLogEntries", 1000);
        }

        /// <summary>
        /// The eval defines the JS helpers once per instance. The flag is set before the first
        /// await, so a call made meanwhile does not load the stored logs a second time. If eval
        /// throws, the flag is reset and the next call tries again.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (isStorageInitialized) return;
            isStorageInitialized = true;

            try 
            {
                // Ensure JS helper functions are available
                await jsRuntime.InvokeVoidAsync("eval", @"
                window.dalnovanLogging = {
                    saveToBrowserStorage: function(key, data) {
                        try {
                            sessionStorage.setItem(key, data);
                            return true;
                        } catch (e) {
                            console.error('Failed to write to SessionStorage:', e);
                            return false;
                        }
                    },
                    readFromBrowserStorage: function(key) {
                        try {
                            return sessionStorage.getItem(key);
                        } catch (e) {
                            console.error('Failed to read from SessionStorage:', e);
                            return null;
                        }
                    },
                    clearBrowserStorage: function(key) {
                        try {
                            sessionStorage.removeItem(key);
                            return true;
                        } catch (e) {
                            console.error('Failed to clear SessionStorage:', e);
                            return false;
                        }
                    },
                    downloadAsFile: function(filename, text) {
                        try {
                            const blob = new Blob([text], { type: 'text/plain' });
                            const url = URL.createObjectURL(blob);
                            const a = document.createElement('a');
                            a.href = url;
                            a.download = filename;
                            document.body.appendChild(a);
                            a.click();
                            URL.revokeObjectURL(url);
                            document.body.removeChild(a);
                            return true;
                        } catch (e) {
                            console.error('Failed to download file:', e);
                            return false;
                        }
                    }
                };
            ");
                // A failed load is not repeated and does not re-run the eval.

                // Load existing logs from SessionStorage
                await LoadRecentLogsFromStorageAsync();
            }
            catch (Exception ex)
            {
                // If JS interop fails (e.g. during prerendering), we just stay in memory
                isStorageInitialized = false;
                Console.Error.WriteLine("Failed to initialize browser logging: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the stored JSON array and appends its entries to the buffer. Missing or empty
        /// storage leaves the buffer unchanged, and any read or parse failure is only written to
        /// the console.
        /// </summary>
        private async Task LoadRecentLogsFromStorageAsync()
        {
            try
            {
                var logsJson = await jsRuntime.InvokeAsync<string>("dalnovanLogging.readFromBrowserStorage", "dalnovan_app_logs");
                if (!string.IsNullOrEmpty(logsJson))
                {
                    var storedLogs = JsonSerializer.Deserialize<List<LogEntry>>(logsJson);
                    if (storedLogs != null)
                    {
                        // Stored entries are queued behind anything already buffered, and then the
                        // front is trimmed. With a cap of 1000 and 1200 stored entries, the 200
                        // oldest are dropped.
                        foreach (var log in storedLogs)
                        {
                            memoryBuffer.Enqueue(log);
                        }
                        
                        // Sync with max size
                        while (memoryBuffer.Count > maxLogEntries && memoryBuffer.TryDequeue(out _)) { }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed to load logs from storage: " + ex.Message);
            }
        }

        /// <summary>
        /// Stamps the entry with UTC time, appends it, trims and saves. With the cap at 1000 and
        /// 1000 entries buffered, the new entry makes 1001, and the oldest is dequeued before the
        /// save. A storage failure does not fail the returned task.
        /// </summary>
        public async Task LogAsync(LogLevel logLevel, string category, string message, Exception? exception = null)
        {
            await InitializeAsync();

            var entry = new LogEntry
            {
                Timestamp = DateTime.UtcNow,
                Level = logLevel,
                Category = category,
                Message = message,
                Exception = exception?.ToString()
            };

            // Add to memory buffer
            memoryBuffer.Enqueue(entry);

            // Trim memory buffer
            while (memoryBuffer.Count > maxLogEntries && memoryBuffer.TryDequeue(out _)) { }

            // Asynchronously save to SessionStorage
            await SaveLogsToStorageAsync();
        }

        /// <summary>
        /// Serializes the full buffer on every call, so each write replaces the stored array rather
        /// than appending to it. The false result the JS helper gives on failure is not read here.
        /// </summary>
        private async Task SaveLogsToStorageAsync()
        {
            try
            {
                var logsJson = JsonSerializer.Serialize(memoryBuffer);
                await jsRuntime.InvokeVoidAsync("dalnovanLogging.saveToBrowserStorage", "dalnovan_app_logs", logsJson);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed to save logs to storage: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the buffer into a new collection, so later logging does not change what is
        /// returned.
        /// </summary>
        public async Task<IReadOnlyList<LogEntry>> GetLogsAsync()
        {
            await InitializeAsync();
            return [.. memoryBuffer];
        }

        /// <summary>
        /// Memory is emptied first and then the stored key is removed. An interop error from the
        /// removal is not caught here and reaches the caller.
        /// </summary>
        public async Task ClearLogsAsync()
        {
            await InitializeAsync();
            memoryBuffer.Clear();
            await jsRuntime.InvokeVoidAsync("dalnovanLogging.clearBrowserStorage", "dalnovan_app_logs");
        }

        /// <summary>
        /// Returns false without calling the browser when the buffer is empty. Otherwise it writes
        /// a header, a separator and one line per entry, with each exception text followed by a
        /// blank line, and returns the helper's success flag.
        /// </summary>
        public async Task<bool> DownloadLogsAsync(string filename = "dalnovan_app_logs.txt")
        {
            await InitializeAsync();
            var logs = memoryBuffer.ToList();
            if (logs.Count == 0) return false;

            var sb = new StringBuilder();
            sb.AppendLine($"DalnoVan Mobile (PWA) Logs - Generated at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
            sb.AppendLine("========================================");
            sb.AppendLine();

            foreach (var log in logs)
            {
                // The timestamp prints with milliseconds and no zone suffix, and the level prints
                // as its enum name.
                sb.AppendLine($"[{log.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{log.Level}] [{log.Category}] {log.Message}");
                if (!string.IsNullOrEmpty(log.Exception))
                {
                    sb.AppendLine($"Exception: {log.Exception}");
                    sb.AppendLine();
                }
            }

            return await jsRuntime.InvokeAsync<bool>("dalnovanLogging.downloadAsFile", filename, sb.ToString());
        }
    }
}
