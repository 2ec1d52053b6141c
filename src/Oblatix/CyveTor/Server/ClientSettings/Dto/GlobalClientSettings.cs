using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
	/// <summary>
	/// The global scope's settings as the client sees them.
	/// </summary>
	public class GlobalClientSettings
	{
		[NotNull]
		public LicensingClientSettings Licensing { get; set; } = new();
	}

	public class LicensingClientSettings
	{
		/// <summary>
		/// The stored licence key (LicenseKey.Serialize()).
		/// </summary>
		public string License { get; set; }
	}

	public static class ClientSettingsExtensions
	{
		[NotNull]
		public static JObject GetClientSettings([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Values;
		}

		[NotNull]
		public static GlobalClientSettings DeserializeGlobal([NotNull] this JObject clientSettings)
		{
			return clientSettings.ToObject<GlobalClientSettings>();
		}
	}
}
