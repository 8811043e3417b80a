using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using g;

namespace Jalmevik.Mass
{
	/// <summary>On a timer job: TraverseCorp=false runs it once per tick, not once per corp.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class MassTimerAttribute : Attribute
	{
		public bool TraverseCorp { get; set; } = true;
	}

	/// <summary>
	/// The server's timer jobs: each runs after delay seconds, then every interval seconds, with
	/// the config of each corp the server handles (HandleCorps), or once when marked
	/// [MassTimer(TraverseCorp=false)]. A tick that finds the last one still running is
	/// skipped; an error is logged and the job goes on.
	/// </summary>
	public static class MassTimer
	{
		private static readonly List<Timer> Timers = new List<Timer>();

		public static IEnumerable<xdic> HandleCorps { get; set; }

		public static void StartTimer(Action<xdic> job, int interval, int delay = 0)
		{
			var attribute = job.Method.GetCustomAttributes(typeof(MassTimerAttribute), false).FirstOrDefault() as MassTimerAttribute;
			bool traverse = attribute == null || attribute.TraverseCorp;
			int running = 0;
			var timer = new Timer(_ =>
			{
				if (Interlocked.Exchange(ref running, 1) == 1) return;
				try
				{
					if (!traverse) Run(job, new xdic());
					else foreach (xdic cfg in (HandleCorps ?? Enumerable.Empty<xdic>()).ToList()) Run(job, cfg);
				}
				finally
				{
					running = 0;
				}
			}, null, delay * 1000L, interval * 1000L);
			lock (Timers) Timers.Add(timer);
		}

		private static void Run(Action<xdic> job, xdic cfg)
		{
			try
			{
				job(cfg);
			}
			catch (Exception e)
			{
				xerr.save_exception(e);
			}
		}
	}
}
