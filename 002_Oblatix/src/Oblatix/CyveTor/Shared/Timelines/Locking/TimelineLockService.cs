using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.Timelines.Locking
{
	/// <summary>
	/// One writer a timeline at a time, for as long as the returned lock is not disposed.
	/// </summary>
	public class TimelineLockService
	{
		[ItemNotNull]
		public async Task<IDisposable> LockTimelineForUpdateAsync([NotNull] string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
		{
			var timelineLock = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
			if (!await timelineLock.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
			{
				throw new TimeoutException($"Timeline {timelineKey} stayed locked for {timeout}.");
			}
			return new Lock(timelineLock);
		}

		sealed class Lock(SemaphoreSlim timelineLock) : IDisposable
		{
			public void Dispose() => timelineLock.Release();
		}

		readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
	}
}
