/*
 * Collects providers and hands them to each logger it creates; LoggerFactoryExtensions adds a
 * chaining helper that constructs a provider by type.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Velvovio.Logging
{
    [ComVisible(true)]
    public class LoggerFactory : ILoggerFactory
    {
        readonly List<ILoggerProvider> Providers = new List<ILoggerProvider>();

        public void AddProvider(ILoggerProvider provider)
        {
            Providers.Add(provider);
        }

        /// <summary>
        /// The category is ignored and every logger gets this same list, so providers added
        /// afterwards reach loggers made earlier.
        /// </summary>
        public ILogger CreateLogger(string category)
        {
            return new DefaultLogger(Providers);
        }

        public void Dispose()
        {
        }
    }

    [ComVisible(true)]
    public static class LoggerFactoryExtensions
    {
        /// <summary>
        /// Returns the factory so calls can be chained.
        /// </summary>
        public static LoggerFactory AddProvider<T>(this LoggerFactory factory) where T : ILoggerProvider, new()
        {
            factory.AddProvider(new T());
            return factory;
        }
    }
}
