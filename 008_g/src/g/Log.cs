/*
 * Provides process-wide logging. The write overloads pass text through a swappable handler, which
 * stamps it with the time and thread id and raises the on_write event. File and console sinks
 * subscribe to that event when enabled, and each sink drops events outside its own level mask.
 * Event argument objects come from a small shared pool and go back to it after every dispatch.
 * Enabling a sink with xloglevel.none unsubscribes it.
 */
namespace g
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;

    public static class xlog
    {
        private const string _file_log_dir = "logs";
        private const string _file_log_ext = ".log";
        /// <summary>
        /// Level mask for the file sink; it stays none, with the sink unsubscribed, until
        /// enable_file_log sets another value.
        /// </summary>
        private static xloglevel _file_write_level = xloglevel.none;
        /// <summary>
        /// Executable name without extension, captured when file logging is enabled and used as the
        /// log file name prefix.
        /// </summary>
        private static string _file_exe_name = null;
        /// <summary>
        /// Serialises appends so concurrent writers in this process do not interleave within the
        /// file.
        /// </summary>
        private static readonly object _file_write_locker = new object();
        private const xloglevel _default_write_level = xloglevel.debug;
        private const int _default_args_pool_length = 3;
        private static xloglevel _console_write_level = xloglevel.none;

        public static char get_level_char(xloglevel level)
        {
            // emerg yields 'G'; every other level yields the upper-cased first letter of its enum
            // name, so info gives 'I'.
            return char.ToUpper(xloglevel.emerg == level ? 'g' : level.ToString()[0]);
        }

        public static int get_level_index(xloglevel level)
        {
            // Finds the highest set bit among the low eight bits, counting down from 7: for a
            // value of 8, four left shifts bring it to bit 128, so the result is 3. A value with
            // none of those bits set returns -1.
            int index = 7, i = (int)level;
            while (index >= 0 && (i & 128) == 0)
            {
                i <<= 1;
                --index;
            }

            return index;
        }

        public static xloglevel get_least_flags(xloglevel level)
        {
            // Sets the level's own bit and every bit above it up to bit 7: for a value of 8 (index
            // 3), four shifts give 8|16|32|64|128 = 248.
            int i = (int)level, v = i, index = get_level_index(level);

            while (++index < 8)
            {
                i <<= 1;
                v |= i;
            }

            return (xloglevel)v;
        }

        private static bool check_write_handler(string name)
        {
            // Matches subscribers by method name, so the enable methods can tell whether their
            // sink is already attached and avoid subscribing it twice.
            if (null != _on_write)
                foreach (var v in _on_write.GetInvocationList())
                    if (v.Method.Name == name) return true;

            return false;
        }

        public static void enable_file_log(xloglevel level)
        {
            // Stored before the subscription check because file_write_log reads this mask on every
            // event.
            _file_write_level = level;

            // 检查是否已设置相关事件处理函数。
            bool isset = check_write_handler("file_write_log");

            if (_file_write_level == xloglevel.none)
            {
                if (isset) _on_write -= new EventHandler<xlogwriteeventargs>(file_write_log);
            }
            else
            {
                // 现在，日志文件名是"进程名 - 日期 - 进程ID"的样式。
                _file_exe_name = Path.GetFileNameWithoutExtension(xapi.executable_path);

                if (!isset) _on_write += new EventHandler<xlogwriteeventargs>(file_write_log);
            }
        }

        private static void file_write_log(object sender, xlogwriteeventargs ea)
        {
            // Drops events that xapi.HasFlag does not match against the file level mask.
            if (!xapi.HasFlag(_file_write_level, ea.level)) return;

            var text = string.Format("{0} {1}{2}", get_level_char(ea.level), ea.text, xapi.NewLine);
            var dir = Path.Combine(xapi.application_path, _file_log_dir);
            // The name takes the current date on each write, in the form exe-yyMMdd-pid.log, so
            // output moves to a new file when the day changes.
            var name = string.Format("{0}-{1}-{2}{3}", _file_exe_name, DateTime.Now.ToString("yyMMdd"), xapi.app_proc_id, _file_log_ext);
            var path = Path.Combine(dir, name);

            // The logs directory is created only after an append fails for lack of it; the retry
            // is unguarded, so a second failure propagates to the caller of write.
            try
            {
                file_flush_log(path, text);
            }
            catch (DirectoryNotFoundException)
            {
                Directory.CreateDirectory(dir);
                file_flush_log(path, text);
            }
        }

        private static void file_flush_log(string path, string text)
        {
            // File.AppendText creates the file when missing and appends otherwise; the using block
            // disposes the writer even if Write throws.
            lock (_file_write_locker)
                using (var sw = File.AppendText(path))
                {
                    sw.Write(text);
                    sw.Close();
                }
        }

        public static void enable_console_log(xloglevel level)
        {
            // Console output is enabled only when the application runs as a console app; otherwise
            // the level is forced to none and the sink is detached.
            _console_write_level = xapi.app_run_type == app_run_type_enum.console ? level : xloglevel.none;

            // 检查是否已设置相关事件处理函数。
            bool isset = check_write_handler("console_write_log");

            if (_console_write_level == xloglevel.none)
            {
                if (isset) _on_write -= new EventHandler<xlogwriteeventargs>(console_write_log);
            }
            else
            {
                if (!isset) _on_write += new EventHandler<xlogwriteeventargs>(console_write_log);
            }
        }

        private static void console_write_log(object sender, xlogwriteeventargs ea)
        {
            if (!xapi.HasFlag(_console_write_level, ea.level)) return;
            Console.WriteLine("{0} {1}", get_level_char(ea.level), ea.text);
        }

        /// <summary>
        /// Signature of the stage between the public write overloads and event dispatch.
        /// </summary>
        private delegate void write_handler_delegate(xloglevel level, string text);

        private static EventHandler<xlogwriteeventargs> _on_write = null;
        /// <summary>
        /// For this static event the Synchronized attribute makes each accessor lock on the xlog
        /// type, so concurrent add and remove calls do not lose subscribers.
        /// </summary>
        public static event EventHandler<xlogwriteeventargs> on_write
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _on_write += value; }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _on_write -= value; }
        }

        /// <summary>
        /// Every write overload goes through this delegate; set_write_handler can replace it and
        /// rejects null.
        /// </summary>
        private static write_handler_delegate _write_handler = new write_handler_delegate(default_write_handler);

        /// <summary>
        /// Holds reusable event arguments. Each dispatch borrows one and returns it, so a handler
        /// must not keep the args after returning, because a later write overwrites level and text.
        /// </summary>
        private static readonly xpool<xlogwriteeventargs> _args = new xpool<xlogwriteeventargs>(_default_args_pool_length);

        /// <summary>
        /// Writes at the debug level.
        /// </summary>
        public static void write(string text)
        {
            _write_handler(_default_write_level, text);
        }

        public static void write(string format, params object[] args)
        {
            _write_handler(_default_write_level, string.Format(format, args));
        }

        public static void write(xloglevel level, string text)
        {
            _write_handler(level, text);
        }

        public static void write(xloglevel level, string format, params object[] args)
        {
            _write_handler(level, string.Format(format, args));
        }

        private static void set_write_handler()
        {
            set_write_handler(new write_handler_delegate(default_write_handler));
        }

        private static void set_write_handler(write_handler_delegate handler)
        {
            if (null == handler) throw new ArgumentNullException("handler");
            _write_handler = handler;
        }

        private static void default_write_handler(xloglevel level, string text)
        {
            // With no subscribers nothing is formatted and no pooled args are taken.
            if (null == _on_write) return;

            var a = _args.Pop();

            a.Builder.Clear();
            // The prefix is the time with milliseconds and a trailing space, then the managed
            // thread id padded to at least three digits: thread 7 writing hello gives a line like
            // 14:05:09.123 007 hello.
            a.Builder.Append(DateTime.Now.ToString("HH:mm:ss.fff "))
                .Append(Thread.CurrentThread.ManagedThreadId.ToString("d3")).Append(' ')
                .Append(text);

            a.level = level;
            a.text = a.Builder.ToString();

            // Handlers run synchronously on the writing thread with a null sender; the args return
            // to the pool only after all of them have finished.
            _on_write(null, a);

            _args.Push(a);
        }
    }

    /// <summary>
    /// Carries one log entry to on_write subscribers; level and text can be set only from this
    /// assembly or derived types.
    /// </summary>
    public class xlogwriteeventargs : EventArgs
    {
        public xloglevel level { get; protected internal set; }

        public string text { get; protected internal set; }

        protected internal StringBuilder Builder { get; private set; }

        /// <summary>
        /// Only this constructor creates Builder, which default_write_handler needs; instances made
        /// with the other constructor leave it null.
        /// </summary>
        public xlogwriteeventargs()
        {
            Builder = new StringBuilder();
        }

        public xlogwriteeventargs(xloglevel l, string t)
        {
            level = l;
            text = t;
        }
    }
}
