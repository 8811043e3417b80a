/*
 * Declares a disposable logger with a settable minimum level and one variadic log call.
 */
using System;

namespace Velvovio.Logging
{
    public interface ILogger : IDisposable
    {
        LogLevel LogLevel { get; set; }

        void Log(LogLevel level, string source, string category, params object[] args);
    }
}
