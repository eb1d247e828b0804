/*
 * Adapts Microsoft.Extensions.Logging to ClientLogService. The provider hands out one logger per
 * category, and all of them share the single service it was given. Each log call formats the
 * message and passes it on with the category, level and exception. The call to the service is not
 * awaited, so Log returns before the entry reaches the buffer or session storage.
 */
using Microsoft.Extensions.Logging;

namespace Baserow.Net.Blazor.Logging
{
    public class ClientLoggerProvider : ILoggerProvider
    {
        private readonly ClientLogService loggingService;

        public ClientLoggerProvider(ClientLogService loggingService)
        {
            this.loggingService = loggingService;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new BrowserLogger(categoryName, loggingService);
        }

        /// <summary>
        /// The provider holds nothing to release, and the shared service is left alone.
        /// </summary>
        public void Dispose()
        {
            
        }

        private class BrowserLogger : ILogger
        {
            private readonly string categoryName;
            private readonly ClientLogService loggingService;

            public BrowserLogger(string categoryName, ClientLogService loggingService)
            {
                this.categoryName = categoryName;
                this.loggingService = loggingService;
            }

            /// <summary>
            /// Scopes are accepted but are not recorded in any entry.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state)
            {
                return new NoopDisposable();
            }

            /// <summary>
            /// Every level except None counts as enabled, so this logger does no level filtering of
            /// its own.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel)
            {
                return logLevel != LogLevel.None;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;
                
                var message = formatter(state, exception);
                
                // Fire and forget to keep logging fast
                _ = loggingService.LogAsync(logLevel, categoryName, message, exception);
            }

            private class NoopDisposable : IDisposable
            {
                public void Dispose() { }
            }
        }
    }
}
