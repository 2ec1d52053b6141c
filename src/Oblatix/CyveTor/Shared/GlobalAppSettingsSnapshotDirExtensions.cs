/*
 * Reads directory and date settings from configuration, with defaults under the program's base
 * directory.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared
{
	public static class GlobalAppSettingsSnapshotDirExtensions
	{
		[NotNull]
		public static string DataDir([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Configuration["DataDir"] ?? Path.Combine(AppContext.BaseDirectory, "data");
		}

		[NotNull]
		public static string LogsDir([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			// Without LogsDir, logs go into the logs folder of the data directory.
			return snapshot.Configuration["LogsDir"] ?? Path.Combine(snapshot.DataDir(), "logs");
		}

		public static DateTime? MinActivityDate([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			// Parsed with the invariant culture; an unparsable value throws FormatException.
			return snapshot.Configuration["MinActivityDate"] is { } text ? DateTime.Parse(text, CultureInfo.InvariantCulture) : null;
		}
	}
}
