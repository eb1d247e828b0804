/*
 * Minimal log record of time, level and message, where Message starts empty rather than null.
 */
using Microsoft.Extensions.Logging;

namespace Baserow.Net.Blazor.Logging.LogModel
{
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
