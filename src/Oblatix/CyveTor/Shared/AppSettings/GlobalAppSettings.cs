/*
 * Holds the read-only configuration from appsettings.json and the command line. Changeable
 * settings are stored as one JSON file per scope under the settings folder of DataDir. Snapshots
 * read the global scope lazily. Updaters share a single semaphore, so only one updater exists at a
 * time until it is disposed, and each reads its scope when created. Files are written through
 * WriteScope and DeleteScope, which the updater calls on commit.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server;

namespace Oblatix.CyveTor.Shared.AppSettings
{
	/// <summary>
	/// appsettings.json beside the program and the command line, plus the settings that the program
	/// changes, kept as one JSON object a scope in the data directory.
	/// </summary>
	public class GlobalAppSettings
	{
		public GlobalAppSettings([NotNull] ServerStartupArguments arguments)
		{
			// Command-line switches are added after the JSON file, so they override it;
			// SwitchMappings turns, for example, --data-dir into the DataDir key.
			Configuration = new ConfigurationBuilder()
				.SetBasePath(AppContext.BaseDirectory)
				.AddJsonFile("appsettings.json", optional: true)
				.AddCommandLine(arguments.SettingsArgs, SwitchMappings)
				.Build();
			// Relative paths are taken from the directory of the start, before it changes.
			foreach (var key in new[] { "DataDir", "LogsDir", "DirectoryFile" })
			{
				if (Configuration[key] is { } path)
				{
					// For example, DataDir=data, started in /srv, becomes /srv/data.
					Configuration[key] = Path.GetFullPath(path);
				}
			}
		}

		[NotNull]
		public IConfiguration Configuration { get; }

		[NotNull]
		public IGlobalAppSettingsSnapshot GetSnapshot()
		{
			return new GlobalAppSettingsSnapshot(Configuration, () => ReadScope(SettingsScopes.Global));
		}

		[NotNull]
		public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope([CanBeNull] string tenantId, bool includeUserScope)
		{
			// Both arguments are ignored; the result is always the global snapshot.
			return GetSnapshot();
		}

		public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken)
		{
			return GetUpdaterAsync(new[] { SettingsScopes.Global }, null, cancellationToken);
		}

		public Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
		{
			return GetUpdaterForGlobalScopeAsync(cancellationToken);
		}

		public async Task<GlobalAppSettingsUpdater> GetUpdaterAsync([NotNull] string[] scopes, [CanBeNull] string tenantId, CancellationToken cancellationToken)
		{
			await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
			// The lock is released only by the callback that the updater runs on Dispose.
			return new GlobalAppSettingsUpdater(this, scopes.Single(), ReadScope(scopes.Single()), () => _lock.Release());
		}

		[NotNull]
		internal JObject ReadScope([NotNull] string scope)
		{
			var path = GetScopePath(scope);
			// A missing file reads as an empty object, so a deleted scope looks like a scope with
			// no settings.
			return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
		}

		internal void WriteScope([NotNull] string scope, [NotNull] JObject values)
		{
			var path = GetScopePath(scope);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, values.ToString());
		}

		internal void DeleteScope([NotNull] string scope)
		{
			var path = GetScopePath(scope);
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}

		string GetScopePath(string scope)
		{
			// For example, scope user-5 maps to user-5.json in the settings folder of DataDir.
			return Path.Combine(GetSnapshot().DataDir(), "settings", scope + ".json");
		}

		static readonly Dictionary<string, string> SwitchMappings = new()
		{
			["--data-dir"] = "DataDir",
			["--logs-dir"] = "LogsDir",
			["--min-activity-date"] = "MinActivityDate",
			["--admin-user"] = "AdminUser",
			["--admin-password"] = "AdminPassword",
			["--directory-file"] = "DirectoryFile",
		};

		readonly SemaphoreSlim _lock = new(1, 1);
	}
}
