/*
 * Holds the Windows service name: "CyveTorServer" unless the ServiceName setting replaces it when
 * Initialize runs.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Host.WindowsService
{
	public static class WindowsServiceHelper
	{
		[NotNull]
		public static string ServiceName { get; private set; } = "CyveTorServer";

		public static void Initialize([NotNull] GlobalAppSettings appSettings)
		{
			ServiceName = appSettings.Configuration["ServiceName"] ?? ServiceName;
		}
	}
}
