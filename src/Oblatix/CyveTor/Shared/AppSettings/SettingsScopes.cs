/*
 * Names the settings scopes; these names also name their JSON files.
 */
namespace Oblatix.CyveTor.Shared.AppSettings
{
	public static class SettingsScopes
	{
		public const string Global = "global";

		[NotNull]
		public static string User(int userId)
		{
			return "user-" + userId;
		}
	}
}
