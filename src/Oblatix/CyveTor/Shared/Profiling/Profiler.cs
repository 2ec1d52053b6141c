/*
 * Times blocks of code: each disposable returned by Task starts a stopwatch, and on Dispose adds
 * one to a shared count and its elapsed ticks to a shared total; ProfilerController.Stop logs both
 * with the application's running time.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Shared.Profiling
{
	/// <summary>
	/// Counts the tasks that ran and their total time, for the summary that the stop logs.
	/// </summary>
	public static class Profiler
	{
		[NotNull]
		public static IDisposable NewTask([NotNull] string name)
		{
			return Task(name);
		}

		[NotNull]
		public static IDisposable Task([CallerMemberName] string name = null, [CanBeNull] string details = null)
		{
			return new ProfilerTask(name);
		}

		/// <summary>
		/// Updated with Interlocked, so tasks disposed on several threads at once are all counted.
		/// </summary>
		internal static int TaskCount;
		internal static long TotalTicks;

		class ProfilerTask : IDisposable
		{
			public ProfilerTask(string name)
			{
				_stopwatch = Stopwatch.StartNew();
			}

			public void Dispose()
			{
				Interlocked.Increment(ref TaskCount);
				Interlocked.Add(ref TotalTicks, _stopwatch.Elapsed.Ticks);
			}

			readonly Stopwatch _stopwatch;
		}
	}

	public static class ProfilerController
	{
		public static void Stop([NotNull] Func<TimeSpan> getAppTime)
		{
			Logging.ApplicationLog.WriteInfo("Profiler: {0} tasks, {1} in tasks, {2} running.", Profiler.TaskCount, TimeSpan.FromTicks(Profiler.TotalTicks), getAppTime());
		}
	}
}
