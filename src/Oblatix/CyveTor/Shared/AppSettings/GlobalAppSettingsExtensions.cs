/*
 * Reads single values from a snapshot: the authentication type from configuration, and any stored
 * value by JSON path.
 */
namespace Oblatix.CyveTor.Shared.AppSettings
{
	/// <summary>
	/// The snapshot getters: one value each.
	/// </summary>
	public static class GlobalAppSettingsExtensions
	{
		[NotNull]
		public static string AuthenticationType([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Configuration["AuthenticationType"] ?? "CyveTor";
		}

		public static T Get<T>([NotNull] this IGlobalAppSettingsSnapshot snapshot, [NotNull] string path, T defaultValue)
		{
			var token = snapshot.Values.SelectToken(path);
			// A missing path and an explicit JSON null both give the default.
			return token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null ? defaultValue : token.ToObject<T>();
		}
	}
}
