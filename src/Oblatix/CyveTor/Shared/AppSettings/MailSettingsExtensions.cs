namespace Oblatix.CyveTor.Shared.AppSettings
{
	/// <summary>
	/// The settings that the summary report mails read.
	/// </summary>
	public static class MailSettingsExtensions
	{
		/// <summary>
		/// Whether the users' workplace (office or remote) is shown.
		/// </summary>
		public static bool GetWorkplaceEnabled([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("Workplaces.Enabled", false);
		}

		/// <summary>
		/// The address that the mails' links lead to ("General.ServerUrl"), else the first one the
		/// server listens on.
		/// </summary>
		[NotNull]
		public static string GetActualServerUrl([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("General.ServerUrl", snapshot.Configuration["urls"]?.Split(';')[0]);
		}
	}
}
