/*
 * Contract for a simple message log: write at a level, clear the log, and read its entries as the
 * LogModel record type.
 */
using Baserow.Net.Blazor.Logging.LogModel;
using Microsoft.Extensions.Logging;

namespace Baserow.Net.Blazor.Logging.Interface
{
    public interface ILogService
    {
        void Log(string message, LogLevel level = LogLevel.Information);
        void Clear();
        IReadOnlyCollection<LogEntry> Entries { get; }
    }
}
