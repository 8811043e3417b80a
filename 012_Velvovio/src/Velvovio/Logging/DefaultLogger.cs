/*
 * Filters a message by its LogLevel, formats it once through Logger.Build and hands the same text
 * to every provider in the list that LoggerFactory passes in.
 */
using System;
using System.Collections.Generic;

namespace Velvovio.Logging
{
    class DefaultLogger : ILogger
    {
        readonly List<ILoggerProvider> Providers = new List<ILoggerProvider>();

        public LogLevel LogLevel { get; set; } = LogLevel.Verbose;

        /// <summary>
        /// Keeps the caller's list rather than a copy, so providers added to the factory later also
        /// receive messages.
        /// </summary>
        public DefaultLogger(List<ILoggerProvider> providers)
        {
            Providers = providers;
        }

        public void Log(LogLevel level, string source, string category, params object[] args)
        {
            if (level < LogLevel) return;

            var text = Logger.Build(level, source, category, args);
            foreach (var item in Providers)
            {
                item.Log(level, text);
            }
        }

        /// <summary>
        /// Disposes each provider and then clears the shared list, which also empties it for the
        /// factory and any other logger built from it.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in Providers)
            {
                item.Dispose();
            }
            Providers.Clear();
            GC.SuppressFinalize(this);
        }
    }
}
