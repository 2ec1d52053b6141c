using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Screenshots
{
	/// <summary>
	/// Where screenshots are kept: with "LocalDisk", one folder a user under the data directory.
	/// </summary>
	public class ScreenshotStorageConfigurationService
	{
		public static string DefaultProviderName { get; set; }

		public ScreenshotStorageConfigurationService([NotNull] GlobalAppSettings appSettings)
		{
			_appSettings = appSettings;
		}

		[NotNull]
		public string GetUserScreenshotsDir([NotNull] string userId)
		{
			if (DefaultProviderName != "LocalDisk")
			{
				throw new NotSupportedException("Screenshot storage provider " + DefaultProviderName + " is not supported.");
			}
			return Path.Combine(_appSettings.GetSnapshot().DataDir(), "screenshots", userId);
		}

		readonly GlobalAppSettings _appSettings;
	}
}
