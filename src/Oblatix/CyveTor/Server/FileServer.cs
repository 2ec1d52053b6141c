using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server
{
	/// <summary>
	/// The folder of static web files that the server hands out, if it exists.
	/// </summary>
	public static class FileServer
	{
		[CanBeNull]
		public static string RootDir { get; private set; }

		public static void Initialize([NotNull] GlobalAppSettings appSettings)
		{
			RootDir = Path.Combine(AppContext.BaseDirectory, "wwwroot");
		}
	}
}
