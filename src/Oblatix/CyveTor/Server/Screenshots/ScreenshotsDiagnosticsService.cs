/*
 * Deletes a user's screenshot folder, whose path the injected storage configuration service
 * derives from the user id.
 */
using Oblatix.CyveTor.Shared.Screenshots;

namespace Oblatix.CyveTor.Server.Screenshots
{
	public class ScreenshotsDiagnosticsService
	{
		public ScreenshotsDiagnosticsService([NotNull] ScreenshotStorageConfigurationService storageConfiguration)
		{
			_storageConfiguration = storageConfiguration;
		}

		/// <summary>
		/// Deletes the user's screenshots folder with all that it holds.
		/// </summary>
		public Task DeleteScreenshotsForUserAsync([NotNull] string userId, CancellationToken cancellationToken)
		{
			var dir = _storageConfiguration.GetUserScreenshotsDir(userId);
			// A missing folder is not an error, and the call does nothing. The delete runs
			// synchronously, so the returned task is already complete.
			if (Directory.Exists(dir))
			{
				Directory.Delete(dir, true);
			}
			return Task.CompletedTask;
		}

		readonly ScreenshotStorageConfigurationService _storageConfiguration;
	}
}
