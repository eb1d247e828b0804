/*
 * Shape of one browser-cached log entry, serialized as JSON into localStorage, with a flag
 * recording whether it reached Baserow.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Baserow.Net.Blazor.Logging.Models
{
    public class LogEntry
    {
        public int Id { get; set; }
        public LogLevel Level { get; set; }
        public DateTime? Timestamp { get; set; }
        public string Source { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string? Exception { get; set; }
        public string User { get; set; } = string.Empty;
        public bool SentToBaserow { get; set; }
    }
}
