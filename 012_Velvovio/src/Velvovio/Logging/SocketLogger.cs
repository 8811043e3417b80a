/*
 * Provider with the same Level threshold as ConsoleLogger; Log checks the level and produces no
 * output, and Dispose releases nothing.
 */
using System.Runtime.InteropServices;

namespace Velvovio.Logging
{
    [ComVisible(true)]
    public class SocketLogger : ILoggerProvider
    {
        public LogLevel Level { get; set; } = LogLevel.Verbose;

        public void Log(LogLevel level, string text)
        {
            if (level < Level) return;
        }

        public void Dispose()
        {
        }
    }
}
