using System;

namespace Velvovio.Logging
{
    /// <summary>
    /// Writes one built log line somewhere (console, file...).
    /// </summary>
    public interface ILoggerProvider : IDisposable
    {
        void Log(LogLevel level, string text);
    }
}
