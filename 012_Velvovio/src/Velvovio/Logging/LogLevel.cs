namespace Velvovio.Logging
{
    /// <summary>
    /// Ordered: a logger or provider drops every level below its own.
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Info = Information,
    }
}
