/*
 * Checks that MassTimer calls a job once for each corp in HandleCorps, and a job marked
 * TraverseCorp=false once with an empty config. The test sets the corp list, starts both jobs,
 * then compares what they recorded in shared queues.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using g;
using Jalmevik.Mass;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>MassTimer runs a job with each corp's config, or once with an empty one when marked TraverseCorp=false.</summary>
	public class MassTimerTests
	{
		static readonly ConcurrentQueue<string> Seen = new ConcurrentQueue<string>(), SeenOnce = new ConcurrentQueue<string>();

		static void PerCorp(xdic cfg) => Seen.Enqueue(cfg.GetString("corpid"));

		[MassTimer(TraverseCorp = false)]
		static void Once(xdic cfg) => SeenOnce.Enqueue(cfg.GetString("corpid") + cfg.Count);

		[Fact]
		public void AJobRunsPerCorpUnlessMarkedToRunOnce()
		{
			MassTimer.HandleCorps = new[] { new xdic("corpid", "500001"), new xdic("corpid", "500002") };
			MassTimer.StartTimer(PerCorp, 3600);
			MassTimer.StartTimer(Once, 3600);
			// Polls for up to 100 × 50 ms = 5 s until both jobs have recorded their expected runs.
			for (int i = 0; i < 100 && (Seen.Count < 2 || SeenOnce.Count < 1); i++) Thread.Sleep(50);
			// Gives any extra run time to land, so a duplicate call would show in the arrays
			// below.
			Thread.Sleep(200);
			Assert.Equal(new[] { "500001", "500002" }, Seen.ToArray());
			// "0" is no corpid followed by an entry count of 0.
			Assert.Equal(new[] { "0" }, SeenOnce.ToArray());
		}
	}
}
