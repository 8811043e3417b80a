/*
 * Writes formatted log lines to the console, colouring each by level and skipping any line whose
 * level compares below its own Level threshold.
 */
using System;
using System.Runtime.InteropServices;

namespace Velvovio.Logging
{
    [ComVisible(true)]
    public class ConsoleLogger : ILoggerProvider
    {
        public LogLevel Level { get; set; } = LogLevel.Verbose;

        public void Log(LogLevel level, string text)
        {
            if (level < Level) return;
            
            // Debug and Verbose print dark gray, Warning yellow, Error black on a red background,
            // and any other level gray on black.
            Console.ForegroundColor
                = (level == LogLevel.Debug || level == LogLevel.Verbose)
                ? ConsoleColor.DarkGray
                    : (level == LogLevel.Warning)
                    ? ConsoleColor.Yellow
                        : (level == LogLevel.Error)
                        ? ConsoleColor.Black
                        : ConsoleColor.Gray;
            Console.BackgroundColor
                = (level == LogLevel.Error) ? ConsoleColor.Red : ConsoleColor.Black;
            Console.WriteLine(text);
            // Colours are reset after each line so later console output is not tinted.
            Console.ResetColor();
        }

        public void Dispose()
        {
        }
    }
}
