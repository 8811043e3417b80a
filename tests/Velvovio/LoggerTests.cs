/*
 * Checks that the default logger filters at two levels. The logger's own level drops a debug entry
 * entirely. The file provider's higher level keeps an info entry out of the file, while a byte
 * warning reaches both console and file. Console output is captured by swapping Console.Out, and
 * the log file is picked out by a fresh marker so that files from other runs do not match.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Velvovio.Logging;
using Xunit;

namespace Jalmevik.Tests.Velvovio
{
	/// <summary>
	/// The default logger writing through the console and file providers.
	/// </summary>
	[Collection("Velvovio")]
	public class LoggerTests
	{
		[Fact]
		public void TheDefaultLoggerWritesToConsoleAndFileAtTheLevelSet()
		{
			string marker = Guid.NewGuid().ToString("N");
			var console = new StringWriter();
			TextWriter stdout = Console.Out;
			Console.SetOut(console);
			try
			{
				var factory = new LoggerFactory().AddProvider<ConsoleLogger>();
				factory.AddProvider(new FileLogger { Level = LogLevel.Warning });
				Logger.Default = factory.CreateLogger(null);
				Logger.Default.LogLevel = LogLevel.Info;
				Logger.Debug(marker, "below the logger");
				Logger.Information(marker, "below the file");
				Logger.Warning(marker, Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWX"));
			}
			finally
			{
				// Runs in finally so that the default logger is closed and Console.Out is restored
				// even when a log call throws, leaving later tests writing to the real console.
				Logger.CloseDefault();
				Console.SetOut(stdout);
			}
			string shown = console.ToString();
			Assert.DoesNotContain("below the logger", shown);
			Assert.Contains("I " + marker + " below the file", shown);
			// 24 is the byte count of the warning's payload, and 41 42 are the hex values of its
			// first two ASCII letters, A and B.
			Assert.Contains("W " + marker + " DUMPBYTE (24)" + Environment.NewLine + "\t41 42 ", shown);
			Assert.Contains(" ABCDEFGHIJKLMNOPQRSTUVWX" + Environment.NewLine, shown);

			string file = Directory.GetFiles("logs", "*.log").Single(f => File.ReadAllText(f).Contains(marker));
			string written = File.ReadAllText(file);
			// Neither the debug entry nor the info entry reaches the file, since both sit below
			// its Warning level.
			Assert.DoesNotContain("below", written);
			Assert.Contains(" ABCDEFGHIJKLMNOPQRSTUVWX" + Environment.NewLine, written);
		}
	}
}
