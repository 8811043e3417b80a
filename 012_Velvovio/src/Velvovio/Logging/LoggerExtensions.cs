/*
 * Gives any ILogger one shortcut per level, each forwarding its arguments to Log with no source or
 * category, so Build formats only the level and the arguments.
 */
using System.Runtime.InteropServices;

namespace Velvovio.Logging
{
    [ComVisible(true)]
    public static class LoggerExtensions
    {
        /// <summary>
        /// Whether the message is kept is decided by the logger's own level filter, not here.
        /// </summary>
        public static void LogVerbose(this ILogger logger, params object[] args)
            => logger.Log(LogLevel.Verbose, null, null, args);
        
        public static void LogDebug(this ILogger logger, params object[] args)
            => logger.Log(LogLevel.Debug, null, null, args);

        public static void LogInformation(this ILogger logger, params object[] args)
            => logger.Log(LogLevel.Information, null, null, args);

        public static void LogWarning(this ILogger logger, params object[] args)
            => logger.Log(LogLevel.Warning, null, null, args);

        public static void LogError(this ILogger logger, params object[] args)
            => logger.Log(LogLevel.Error, null, null, args);
    }
}
