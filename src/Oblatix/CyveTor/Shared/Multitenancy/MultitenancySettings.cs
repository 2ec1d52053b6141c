/*
 * Reads the Multitenancy:Enabled flag from configuration.
 */
using Microsoft.Extensions.Configuration;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Multitenancy
{
	/// <summary>
	/// Whether the server keeps one tenant a user (setting Multitenancy:Enabled).
	/// </summary>
	public interface IMultitenancySettings
	{
		bool Enabled { get; }
	}

	public class MultitenancySettings([NotNull] GlobalAppSettings appSettings) : IMultitenancySettings
	{
		/// <summary>
		/// Builds a new snapshot on each read; only Configuration is read, so no settings file is
		/// opened.
		/// </summary>
		public bool Enabled => appSettings.GetSnapshot().MultitenancyEnabled();
	}

	public static class MultitenancySettingsExtensions
	{
		public static bool MultitenancyEnabled([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			// GetValue<bool> gives false for a missing key and throws for text that is not a
			// boolean.
			return snapshot.Configuration.GetValue<bool>("Multitenancy:Enabled");
		}
	}
}
