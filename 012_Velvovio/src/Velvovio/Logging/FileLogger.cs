/*
 * Writes log lines at or above a minimum level to a file under a relative logs directory, opening
 * it on the first accepted message. A timer flushes the shared writer every minute. Disposing
 * stops the timer, closes the writer and renames the file from .logging to .log.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Velvovio.Logging
{
	[ComVisible (true)]
	public class FileLogger : ILoggerProvider, IDisposable
	{
		public LogLevel Level {
			get;
			set;
		} = LogLevel.Warning;

		private string _filename;
		private TextWriter _writer;
		private Timer _timer;
		private const int _writer_flush_interval = 60; // seconds

		public void Log (LogLevel level, string text)
		{
			// Levels below the threshold, Warning by default, are dropped before any file is
			// touched.
			if (level < Level)
				return;

			if (_writer == null) {
				open ();
			}
			// If opening failed, the writer stays null, the text is dropped and the next call
			// tries again.
			_writer?.WriteLine (text);
		}

		public void Dispose ()
		{
			close ();
			GC.SuppressFinalize (this);
		}

		void open ()
		{
			try {
				if (!Directory.Exists ("logs")) {
					Directory.CreateDirectory ("logs");
				}
				// The name is the local timestamp plus eight lowercase hex digits from four GUID
				// bytes, so files made in the same second differ.
				_filename = Path.Combine ("logs", string.Format ("{0:yyyyMMdd_HHmmss}_{1}.logging",
					DateTime.Now, BitConverter.ToString (Guid.NewGuid ().ToByteArray (), 0, 4).Replace ("-", "").ToLower ()));
				_writer = TextWriter.Synchronized (new StreamWriter (_filename));
			} catch (Exception e) {
				Console.WriteLine (@"**** 143611102 " + e.Message);
			}
			
			if (_writer != null) {
				try {
					_timer = new Timer ((object state) => _writer.Flush (),
						null, _writer_flush_interval * 1000, _writer_flush_interval * 1000);
				} catch (Exception e) {
					Console.WriteLine (@"**** 143711102 " + e.Message);
				}
			}
		}

		void close ()
		{
			if (_timer != null) {
				try {
					_timer?.Dispose ();
				} finally {
					_timer = null;
				}
			}
			if (_writer != null) {
				try {
					_writer?.Close ();
				} finally {
					_writer = null;
				}

				// rename
				try {
					File.Move (_filename, Path.ChangeExtension (_filename, ".log"));
				} catch {

				}
			}
		}
	}
}
