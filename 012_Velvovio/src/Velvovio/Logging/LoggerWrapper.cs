/*
 * Gives a caller its own level filter and default source and category, then passes messages on to
 * Logger.Default.
 */
using System.Runtime.InteropServices;

namespace Velvovio.Logging
{
    [ComVisible(true)]
    public class LoggerWrapper : ILogger
    {
        public LogLevel LogLevel { get; set; } = LogLevel.Verbose;

        public string Source { get; set; }

        public string Category { get; set; }

        public void Log(LogLevel level, string source, string category, params object[] args)
        {
            if (level < LogLevel) return;

            // Explicit source or category arguments win over the stored ones; Default's own level
            // filter still applies afterwards.
            Logger.Default.Log(level, source ?? Source, category ?? Category, args);
        }

        public void Dispose()
        {
        }
    }
}
