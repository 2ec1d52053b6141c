/*
 * Keeps server roles in the JSON database named "server-roles" and answers which roles a user
 * belongs to. Membership is each role's UserIds array. Reads load every role and filter in memory.
 * Changes go through UpdateAsync, whose callback edits the loaded role list in place.
 */
using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Security.ServerRoles
{
	/// <summary>
	/// A server role grants its operations to its members; the administrators' role grants every
	/// operation.
	/// </summary>
	public class ServerRole
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public bool IsAdministrators { get; set; }
		public Operation[] Operations { get; set; } = [];
		public int[] UserIds { get; set; } = [];
	}

	public class ServerRoleDatabase
	{
		public ServerRoleDatabase([NotNull] GlobalAppSettings appSettings)
		{
			_database = new JsonDatabase<ServerRole>(appSettings, "server-roles");
		}

		[ItemNotNull]
		public Task<ServerRole[]> GetAllAsync(CancellationToken cancellationToken)
		{
			return _database.ReadAsync(cancellationToken);
		}

		[ItemNotNull]
		public async Task<ServerRole[]> GetRolesOfUserAsync(int userId, CancellationToken cancellationToken)
		{
			// A user listed in no role gets an empty array, not null.
			return (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(r => r.UserIds.Contains(userId)).ToArray();
		}

		/// <summary>
		/// Makes the user a member of the administrators' role, which is created if missing.
		/// </summary>
		public Task AddAdministratorAsync(int userId, CancellationToken cancellationToken)
		{
			return _database.UpdateAsync(roles =>
			{
				var administrators = roles.FirstOrDefault(r => r.IsAdministrators);
				if (administrators == null)
				{
					// A role is created only when none has IsAdministrators set. Its id comes from
					// JsonDatabase.NextId over the existing role ids.
					roles.Add(administrators = new ServerRole { Id = JsonDatabase<ServerRole>.NextId(roles, r => r.Id), Name = "Administrators", IsAdministrators = true });
				}
				// Distinct keeps the user listed once, so adding an existing administrator changes
				// nothing; for example, [3, 7] plus 7 stays [3, 7].
				administrators.UserIds = administrators.UserIds.Append(userId).Distinct().ToArray();
				return administrators;
			}, cancellationToken);
		}

		public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
		{
			return _database.UpdateAsync(roles =>
			{
				foreach (var role in roles)
				{
					// Drops every occurrence of the user id from every role, the administrators'
					// role included.
					role.UserIds = role.UserIds.Where(id => id != userId).ToArray();
				}
				// The returned value is the number of roles, not the number that changed.
				return roles.Count;
			}, cancellationToken);
		}

		readonly JsonDatabase<ServerRole> _database;
	}
}
