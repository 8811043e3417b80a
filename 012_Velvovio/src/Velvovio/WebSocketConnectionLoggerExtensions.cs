/*
 * Lets any IWebSocketConnection be logged through per-level calls that take effect only for
 * WebSocketConnection instances.
 */
namespace Velvovio
{
    public static class WebSocketConnectionLoggerExtensions
    {
        /// <summary>
        /// The as-cast yields null for other implementations, and the null-conditional call then
        /// does nothing, so no exception is raised.
        /// </summary>
        public static void LogVerbose(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogVerbose(args);
        }
        public static void LogDebug(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogDebug(args);
        }

        public static void LogInformation(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogInformation(args);
        }

        public static void LogWarning(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogWarning(args);
        }

        public static void LogError(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogError(args);
        }
    }
}
