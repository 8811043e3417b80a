/*
 * Holds the process-wide default ILogger and the text formatting that the loggers here use.
 * Reading Default creates a console-only logger on first use; SetDefault builds a one-provider
 * LoggerFactory logger, and assigning Default disposes the one it replaces. Build turns a level,
 * an optional source and category and any arguments into one timestamped line, dumping byte
 * buffers as hex and ASCII through DumpByteArray. A ProcessExit handler closes the default logger
 * so its providers are disposed when the process ends.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace Velvovio.Logging
{
    [ComVisible(true)]
    public static class Logger
    {
        private static ILogger _default;

        /// <summary>
        /// Lazily creates a ConsoleLogger-backed default, so logging works without setup and works
        /// again after CloseDefault has set it to null.
        /// </summary>
        public static ILogger Default
        {
            get
            {
                if (_default == null)
                {
                    SetDefault<ConsoleLogger>();
                }
                return _default;
            }
            // The old logger is disposed before the new one is stored, which disposes its
            // providers; assigning null is how CloseDefault releases it.
            set
            {
                if (_default != null)
                {
                    _default.Dispose();
                }
                _default = value;
            }
        }

        static Logger()
        {
            // On process exit the default logger is closed so its providers get Dispose; the
            // notice goes straight to the console, not through the logger.
            AppDomain.CurrentDomain.ProcessExit += (s1, e1) =>
            {
                Console.WriteLine("Event: AppDomain.ProcessExit");
                CloseDefault();
            };
        }

        /// <summary>
        /// Wraps one provider in a fresh factory; CreateLogger ignores the category argument, so
        /// null is passed.
        /// </summary>
        public static void SetDefault(ILoggerProvider provider)
        {
            var factory = new LoggerFactory();
            factory.AddProvider(provider);
            Default = factory.CreateLogger(null);
        }

        public static void SetDefault<T>() where T : ILoggerProvider, new()
            => SetDefault(new T());

        public static void CloseDefault()
        {
            Default = null;
        }

        /// <summary>
        /// For Warning, source "srv", category "net" and arguments "a" and 5 this yields the
        /// timestamp, then "W srv net a 5": the level's first letter, then each non-null part and
        /// each argument followed by one space.
        /// </summary>
        public static string Build(LogLevel level, string source, string category, params object[] args)
        {
            var text = new StringBuilder();
            var dt = DateTime.Now;
            text.Append(dt.ToString("yyMMdd HH:mm:ss.fff "));
            text.Append(level.ToString()[0]).Append(' ');
            if (source != null)
            {
                text.Append(source).Append(' ');
            }
            if (category != null)
            {
                text.Append(category).Append(' ');
            }
            foreach (var item in args)
            {
                // Null arguments print as NULL instead of leaving a gap.
                if (item == null)
                {
                    text.Append("NULL");
                }
                else if (item is string)
                {
                    // Strings are tested before IEnumerable, since otherwise they would be printed
                    // character by character with spaces between.
                    text.Append(item);
                }
                else if (item is byte[])
                {
                    // A byte array is IEnumerable too, so it is caught here and dumped in hex,
                    // starting on a new line after its length.
                    var buffer = (byte[])item;
                    text.Append("DUMPBYTE (").Append(buffer.Length).AppendLine(")");
                    DumpByteArray(text, buffer, 0, buffer.Length);
                }
                else if (item is ArraySegment<byte>)
                {
                    // An ArraySegment dumps only its Count bytes, starting at Offset in the
                    // underlying array.
                    var buffer = (ArraySegment<byte>)item;
                    text.Append("DUMPBYTE (").Append(buffer.Count).AppendLine(")");
                    DumpByteArray(text, buffer.Array, buffer.Offset, buffer.Count);
                }
                else
                {
                    // Other sequences print their items separated by spaces, and the space after
                    // the last item is dropped; an empty sequence adds nothing.
                    var enumer = item as IEnumerable;
                    if (enumer != null)
                    {
                        var flag = false;
                        foreach (var i in enumer)
                        {
                            text.Append(i).Append(' ');
                            flag = true;
                        }
                        if (flag)
                        {
                            text.Length -= 1;
                        }
                    }
                    else
                    {
                        text.Append(item);
                    }
                }
                text.Append(' ');
            }
            // Removes the final separator; with no arguments this is the space after the level,
            // source or category.
            text.Length -= 1;
            // Every line break, including those from hex dumps or multi-line arguments, is
            // followed by a tab so continuation lines are indented under the entry.
            text.Replace(Environment.NewLine, Environment.NewLine + "\t");
            return text.ToString();
        }

        public static void Print(string text, ConsoleColor color)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(text);
            Console.ResetColor();
        }

        /// <summary>
        /// These shortcuts log through Default with no source or category.
        /// </summary>
        public static void Verbose(params object[] args) => Default.Log(LogLevel.Verbose, null, null, args);

        public static void Debug(params object[] args) => Default.Log(LogLevel.Debug, null, null, args);

        public static void Information(params object[] args) => Default.Log(LogLevel.Information, null, null, args);

        public static void Warning(params object[] args) => Default.Log(LogLevel.Warning, null, null, args);

        public static void Error(params object[] args) => Default.Log(LogLevel.Error, null, null, args);

        #region 덤프관련
        /// <summary>
        /// Dump a byte array into the log.
        /// </summary>
        public static void DumpByteArray(StringBuilder sb, byte[] buffer)
            => DumpByteArray(sb, buffer, 0, buffer.Length);

        /// <summary>
        /// Writes 24 bytes per line as two uppercase hex digits and a space each, with an extra
        /// space after every 8th byte, followed by those bytes as ASCII. For 10 bytes the loop ends
        /// with i = 10, so (24 - 10 + 1) * 3 = 45 spaces are added before the 10 ASCII characters.
        /// </summary>
        public static void DumpByteArray(StringBuilder sb, byte[] buffer, int offset, int length)
        {
            // An empty range writes nothing, which also keeps the line-break removal below from
            // cutting earlier text.
            if (length == 0) return;

            int i = 0;
            for (; i < length; ++i)
            {
                var val = buffer[offset + i];
                var hi = val >> 4;
                CheckHex(sb, hi);
                var lo = val & 0xf;
                CheckHex(sb, lo);
                sb.Append(' ');
                if (i == 0) continue;

                var index = i + 1;
                // index is the 1-based count of bytes written, so the group space falls after
                // bytes 8, 16 and 24 of each line.
                if (index % 8 == 0)
                {
                    sb.Append(' ');
                }
                if (index % 24 == 0)
                {
                    // After the 24th byte of a line, k runs back over that line's 24 bytes to
                    // print their ASCII column.
                    for (int k = i - 24 + 1; k <= i; k++)
                    {
                        CheckAscii(sb, buffer[offset + k]);
                    }
                    sb.AppendLine();
                }
            }
            // For exactly 24 bytes, last is 0 and the line break written after them is removed in
            // the else branch.
            var last = i % 24;
            if (last > 0)
            {
                sb.Append(' ', (24 - last + 1) * 3);
                for (int k = i - last; k < i; k++)
                {
                    CheckAscii(sb, buffer[offset + k]);
                }
            }
            else
            {
                // A full last line ends with a line break, which is removed.
                sb.Length -= Environment.NewLine.Length; // Remove last line-feed
            }
        }

        static void CheckHex(StringBuilder sb, int h)
        {
            // Adds 0x30 for 0 to 9 to give '0' to '9', and 0x37 for 10 to 15 to give 'A' to 'F'
            // (0x37 + 10 = 0x41).
            sb.Append((char)(((h < 0 || h > 9) ? 0x37 : 0x30) + h));
        }

        static void CheckAscii(StringBuilder sb, byte ch)
        {
            // Printable ASCII from space to tilde is shown as is; every other byte becomes a dot.
            if (ch >= 32 && ch < 127)
            {
                sb.Append((char)ch);
            }
            else
            {
                sb.Append('.');
            }
        }
        #endregion
    }
}
