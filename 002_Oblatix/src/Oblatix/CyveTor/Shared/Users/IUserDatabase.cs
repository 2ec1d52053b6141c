using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared.AppSettings;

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
	}

	public class UserDatabase : IUserDatabase
	{
		public UserDatabase([NotNull] GlobalAppSettings appSettings)
		{
			_database = new JsonDatabase<ServerUser>(appSettings, "users");
		}

		public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
		{
			return (await _database.ReadAsync(cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();
		}

		public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
		{
			return GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
		}

		public async Task<ServerUser> GetUserAsync(int userId, CancellationToken cancellationToken)
		{
			return (await GetUsersAsync(cancellationToken, userId).ConfigureAwait(false)).SingleOrDefault();
		}

		public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
		{
			return _database.SaveAsync(user, u => u.UserId, (u, id) => { u.UserId = id; return u; }, cancellationToken);
		}

		public Task DeleteAsync(int userId, CancellationToken cancellationToken)
		{
			return _database.DeleteAsync(u => u.UserId == userId, cancellationToken);
		}

		readonly JsonDatabase<ServerUser> _database;
	}
}
