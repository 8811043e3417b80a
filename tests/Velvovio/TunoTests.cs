/*
 * Checks that a TunoServer registers with the shared TunoHub, that a TunoClient built from the
 * same number pair and name gets answers through it, and that a server with a different secret is
 * refused. Each test starts a server, polls the hub with WaitFor until registration or refusal
 * shows, then drives a client, and stops the server in finally even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using g;
using Stubs.Tuno;
using Tuno;
using Velvovio.Logging;
using Xunit;

namespace Jalmevik.Tests.Velvovio
{
	/// <summary>
	/// TunoServer, its workers and TunoClient through the hub stand-in, whose address the
	/// settings (xcfg.json, tuno.host and tuno.port) give.
	/// </summary>
	[Collection("Velvovio")]
	public class TunoTests
	{
		const string Secret = "corp-secret";

		// tests/xcfg.json, copied beside the tests, points the hub's address at this machine.
		static readonly TunoHub Hub = new TunoHub(Secret, TunoSocket.default_tuno_port);

		public TunoTests()
		{
			// xUnit builds a new instance for each test, so this runs before every test.
			Logger.Default.LogLevel = LogLevel.Warning;
		}

		static void WaitFor(Func<bool> condition)
		{
			// Polls up to 250 times at 20 ms, about five seconds. The final assert turns a timeout
			// into a failure.
			for (int i = 0; i < 250 && !condition(); ++i) Thread.Sleep(20);
			Assert.True(condition());
		}

		[Fact]
		public void AClientGetsAnAnswerFromTheServiceThroughTheHub()
		{
			var server = new TunoServer(1, 2, "svc", Secret);
			server.Start();
			try
			{
				// The expected key is built from the constructor's 1, 2 and "svc": 000001, 0002
				// and SVC.
				WaitFor(() => Hub.Agents.ContainsKey("000001-0002-SVC"));
				using (var client = new TunoClient(1, 2, "svc"))
				{
					Assert.Equal("hi there", client.GetString("meta/hello", "hi there"));
					Assert.Equal(Veldavio.VeldavioStatusCode.Success, client.LastStatusCode);
					// An unknown action fails with the message NotFound. The next call shows the
					// client still works afterwards.
					Assert.Equal("NotFound", Assert.ThrowsAny<Exception>(() => client.GetString("meta/nothing", "x")).Message);
					Assert.Equal("again", client.GetString("meta/hello", "again"));
				}
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void AWrongSecretIsRefusedAndTheServiceStaysOffline()
		{
			var server = new TunoServer(1, 2, "bad", "not-the-secret");
			// Another server's secret is its own.
			new TunoServer(1, 2, "svc", Secret);
			server.Start();
			try
			{
				WaitFor(() => Hub.Refused.Contains("000001-0002-BAD"));
				// A refused server must not also be listed as an agent.
				Assert.False(Hub.Agents.ContainsKey("000001-0002-BAD"));
				using (var client = new TunoClient(1, 2, "bad"))
				{
					Assert.Contains("offline", Assert.Throws<TunoException>(() => client.GetString("meta/hello", "x")).Message);
				}
			}
			finally
			{
				server.Stop();
			}
		}
	}
}
