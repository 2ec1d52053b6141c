using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Shared.Timelines.Locking
{
	/// <summary>
	/// One writer a timeline at a time, for as long as the returned lock is not disposed.
	/// </summary>
	public class TimelineLockService
	{
		[ItemNotNull]
		public Task<IDisposable> LockTimelineForUpdateAsync([NotNull] string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
		{
			return _locks.LockAsync(timelineKey, cancellationToken, timeout);
		}

		readonly AsyncLockWithKey _locks = new(throwWhenDisposed: false);
	}
}
