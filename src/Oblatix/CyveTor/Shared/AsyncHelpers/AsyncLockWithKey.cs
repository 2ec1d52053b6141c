using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.AsyncHelpers
{
	/// <summary>
	/// One lock per key: holders of different keys run in parallel, holders of one key one after another.
	/// </summary>
	public class AsyncLockWithKey
	{
		/// <param name="throwWhenDisposed">Whether releasing a held lock a second time throws.</param>
		public AsyncLockWithKey(bool throwWhenDisposed)
		{
			_throwWhenDisposed = throwWhenDisposed;
		}

		/// <summary>
		/// Waits for the key's lock, at most for the timeout when one is given (else a
		/// TimeoutException); disposing the result releases it.
		/// </summary>
		[ItemNotNull]
		public async Task<IDisposable> LockAsync([NotNull] string key, CancellationToken cancellationToken, TimeSpan? timeout = null)
		{
			var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
			if (!await semaphore.WaitAsync(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false))
			{
				throw new TimeoutException($"{key} stayed locked for {timeout}.");
			}
			return new Releaser(semaphore, _throwWhenDisposed);
		}

		class Releaser(SemaphoreSlim semaphore, bool throwWhenDisposed) : IDisposable
		{
			public void Dispose()
			{
				if (Interlocked.Exchange(ref _disposed, 1) == 0)
				{
					semaphore.Release();
				}
				else if (throwWhenDisposed)
				{
					throw new ObjectDisposedException(nameof(AsyncLockWithKey));
				}
			}

			int _disposed;
		}

		readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
		readonly bool _throwWhenDisposed;
	}
}
