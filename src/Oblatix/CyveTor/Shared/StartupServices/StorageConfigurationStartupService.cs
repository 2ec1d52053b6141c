/*
 * Builds SQL connections from the static provider name, which must be set before CreateConnection
 * is called; as a startup service it only logs that name at start and does nothing at stop.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.StartupServices
{
	/// <summary>
	/// Opens connections to the configured SQL storage provider.
	/// </summary>
	public class StorageConfigurationStartupService : IStartupService
	{
		public static string DefaultProviderName { get; set; }

		public StorageConfigurationStartupService([NotNull] GlobalAppSettings appSettings)
		{
			_appSettings = appSettings;
		}

		[NotNull]
		public DbConnection CreateConnection()
		{
			// Only "SQLite" is handled, with the file cyvetor.db in the data directory; the
			// connection comes back unopened, for the caller to open and dispose.
			return DefaultProviderName switch
			{
				"SQLite" => new SqliteConnection("Data Source=" + Path.Combine(_appSettings.GetSnapshot().DataDir(), "cyvetor.db")),
				_ => throw new NotSupportedException("Storage provider " + DefaultProviderName + " is not supported."),
			};
		}

		public Task StartAsync(CancellationToken cancellationToken)
		{
			ApplicationLog.WriteInfo("Storage provider: " + DefaultProviderName);
			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}

		readonly GlobalAppSettings _appSettings;
	}
}
