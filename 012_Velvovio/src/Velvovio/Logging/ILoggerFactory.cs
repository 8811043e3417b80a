/*
 * Declares a disposable factory that collects log providers and hands out loggers by category.
 */
using System;

namespace Velvovio.Logging
{
    public interface ILoggerFactory : IDisposable
    {
        void AddProvider(ILoggerProvider provider);

        ILogger CreateLogger(string category);
    }
}
