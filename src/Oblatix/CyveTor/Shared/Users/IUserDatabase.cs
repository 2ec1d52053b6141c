/*
 * Stores users in one JSON store named "users" and works through it in three ways. Reads filter
 * the whole set and then attach each user's Team from the team database. Single and batch saves
 * refuse a second user, not marked as deleted, with the same type and key. Two clean-ups drop the
 * global custom work times and the per-user settings files of users whom the all-users query no
 * longer returns.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Shared.Users
{
	public interface IUserDatabase
	{
		[ItemNotNull]
		Task<ServerUser[]> GetAsync([NotNull] UserDatabaseQuery query, CancellationToken cancellationToken = default);

		[ItemNotNull]
		Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

		[ItemCanBeNull]
		Task<ServerUser> GetUserAsync(int userId, CancellationToken cancellationToken);

		/// <summary>
		/// Adds the user with a new id when its id is 0, else replaces the stored one.
		/// </summary>
		[ItemNotNull]
		Task<ServerUser> SaveAsync([NotNull] ServerUser user, CancellationToken cancellationToken);

		Task DeleteAsync(int userId, CancellationToken cancellationToken);

		/// <summary>
		/// Saves the users; those whose record is gone are not saved and come back.
		/// </summary>
		[ItemNotNull]
		Task<ServerUser[]> AddOrUpdateAsync([NotNull] IEnumerable<ServerUser> users, CancellationToken cancellationToken);

		/// <summary>
		/// The users whose username (ignoring case) another user has too.
		/// </summary>
		[ItemNotNull]
		Task<DuplicateUsernameParameter[]> GetDuplicateUsernameParametersAsync(CancellationToken cancellationToken);

		Task UpdateUsernameAsync(int userId, [NotNull] string username, CancellationToken cancellationToken);

		/// <summary>
		/// Removes the custom work times that belong to users who are gone.
		/// </summary>
		Task DeleteAllEntriesForCreatedByUserWhoWasDeleted(CancellationToken cancellationToken);

		/// <summary>
		/// Removes the settings scopes of users who are gone.
		/// </summary>
		Task DeleteAllReferencesToDeletedUser(CancellationToken cancellationToken);
	}

	public record DuplicateUsernameParameter(int UserId, string WindowsDomainName);

	public class UserDatabase : IUserDatabase
	{
		public UserDatabase([NotNull] GlobalAppSettings appSettings, [NotNull] TeamDatabase teamDatabase)
		{
			_database = new JsonDatabase<ServerUser>(appSettings, "users");
			_appSettings = appSettings;
			_teamDatabase = teamDatabase;
		}

		public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
		{
			// The query filters in memory, then the matched users get their Team.
			var users = (await _database.ReadAsync(cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();
			await SetTeamsAsync(users, cancellationToken).ConfigureAwait(false);
			return users;
		}

		public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
		{
			return GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
		}

		public async Task<ServerUser> GetUserAsync(int userId, CancellationToken cancellationToken)
		{
			// Null when no user has the id; SingleOrDefault throws if two stored users share it.
			return (await GetUsersAsync(cancellationToken, userId).ConfigureAwait(false)).SingleOrDefault();
		}

		public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
		{
			// The store reads and sets UserId through the two lambdas; the last one runs the
			// type-and-key check over the stored list it is given.
			return _database.SaveAsync(user, u => u.UserId, (u, id) => { u.UserId = id; return u; }, cancellationToken, items => AssertKeyIsFree(items, user));
		}

		public Task DeleteAsync(int userId, CancellationToken cancellationToken)
		{
			return _database.DeleteAsync(u => u.UserId == userId, cancellationToken);
		}

		public async Task<ServerUser[]> AddOrUpdateAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
		{
			// Materialized once, so the same objects are saved, checked for keys and then given
			// their teams.
			var saved = users.ToArray();
			var notUpdated = await _database.UpdateAsync(items =>
			{
				var missing = new List<ServerUser>();
				foreach (var user in saved)
				{
					// Checked against the list as already changed by earlier users of the batch,
					// so two new users with the same type and key in one call also clash.
					AssertKeyIsFree(items, user);
					var index = items.FindIndex(i => i.UserId == user.UserId);
					if (user.UserId == 0)
					{
						// NextId is given the list that includes users added earlier in this loop,
						// so the new users of one batch do not reuse one id.
						user.UserId = JsonDatabase<ServerUser>.NextId(items, i => i.UserId);
						items.Add(user);
					}
					else if (index >= 0)
					{
						items[index] = user;
					}
					else
					{
						// A nonzero id that is not stored is neither added nor saved; the caller
						// gets that user back in the result.
						missing.Add(user);
					}
				}
				return missing.ToArray();
			}, cancellationToken).ConfigureAwait(false);
			// Teams are set on every passed user, including those returned as not saved.
			await SetTeamsAsync(saved, cancellationToken).ConfigureAwait(false);
			return notUpdated;
		}

		public async Task<DuplicateUsernameParameter[]> GetDuplicateUsernameParametersAsync(CancellationToken cancellationToken)
		{
			// Grouping ignores case, so "Ann" and "ann" both appear, each with its domain; null or
			// empty usernames are never counted as duplicates.
			return (await GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false))
				.Where(u => !string.IsNullOrEmpty(u.Username))
				.GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
				.Where(g => g.Count() > 1)
				.SelectMany(g => g.Select(u => new DuplicateUsernameParameter(u.UserId, u.WindowsDomainName)))
				.ToArray();
		}

		public Task UpdateUsernameAsync(int userId, string username, CancellationToken cancellationToken)
		{
			return _database.UpdateAsync(items =>
			{
				// Every stored entry with the id is renamed; an unknown id changes nothing.
				foreach (var user in items.Where(u => u.UserId == userId))
				{
					user.Username = username;
				}
				return items.Count;
			}, cancellationToken);
		}

		public async Task DeleteAllEntriesForCreatedByUserWhoWasDeleted(CancellationToken cancellationToken)
		{
			var userIds = await GetUserIdsAsync(cancellationToken).ConfigureAwait(false);
			using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
			var workTimes = updater.GetWorkTimeCustomWorkTime();
			// Removes the entries of users not in the id set, and commits only when at least one
			// was removed.
			if (workTimes.RemoveAll(w => !userIds.Contains(w.UserId)) > 0)
			{
				updater.SetWorkTimeCustomWorkTime(workTimes);
				await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task DeleteAllReferencesToDeletedUser(CancellationToken cancellationToken)
		{
			var scopes = (await GetUserIdsAsync(cancellationToken).ConfigureAwait(false)).Select(SettingsScopes.User).ToHashSet();
			var settingsDir = Path.Combine(_appSettings.GetSnapshot().DataDir(), "settings");
			// A missing settings folder means there is nothing to clean.
			var files = Directory.Exists(settingsDir) ? Directory.GetFiles(settingsDir, "user-*.json") : [];
			// A file's name without ".json" is compared with the scope names of the listed users;
			// each file that matches none has all its root keys deleted and committed.
			foreach (var scope in files.Select(Path.GetFileNameWithoutExtension).Where(s => !scopes.Contains(s)))
			{
				using var updater = await _appSettings.GetUpdaterAsync([scope], null, cancellationToken).ConfigureAwait(false);
				foreach (var key in updater.GetAllRootKeys())
				{
					updater.Delete(key);
				}
				await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// The ids of the users who are neither gone nor marked as deleted.
		/// </summary>
		async Task<HashSet<int>> GetUserIdsAsync(CancellationToken cancellationToken)
		{
			return (await GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false)).Select(u => u.UserId).ToHashSet();
		}

		/// <summary>
		/// A user type and key name one user: a user, not marked as deleted, whose type and key another
		/// such stored user has is refused.
		/// </summary>
		static void AssertKeyIsFree(List<ServerUser> items, ServerUser user)
		{
			// Users marked deleted are exempt on both sides, and the user's own stored record is
			// skipped by id, so saving a user again does not clash with itself.
			if (!user.Deleted && items.Any(i => i.UserId != user.UserId && !i.Deleted && i.UserType == user.UserType && i.UserKey == user.UserKey))
			{
				throw new OperationValidationException($"Another user has the user type {user.UserType} and key {user.UserKey}.");
			}
		}

		async Task SetTeamsAsync(ServerUser[] users, CancellationToken cancellationToken)
		{
			var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			foreach (var user in users)
			{
				// Team stays null when no team has the user's TeamId.
				user.Team = teams.FirstOrDefault(t => t.Id == user.TeamId);
			}
		}

		readonly JsonDatabase<ServerUser> _database;
		readonly GlobalAppSettings _appSettings;
		readonly TeamDatabase _teamDatabase;
	}
}
