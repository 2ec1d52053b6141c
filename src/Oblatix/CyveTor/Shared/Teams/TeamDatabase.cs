/*
 * Teams live in a JSON store named "teams". Team is an immutable record, so RemoveMember and the
 * member cleanup build changed copies. The cleanup reads every user through UserDatabaseQuery.All,
 * then rewrites all teams in one UpdateAsync call. The user database is resolved only when that
 * cleanup first runs.
 */
using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Teams
{
	/// <summary>
	/// A team; an external one (ExternalId) takes its members from a directory group.
	/// </summary>
	public record Team
	{
		public int Id { get; init; }
		public string Name { get; init; }
		public string ExternalId { get; init; }
		public string CustomImportId { get; init; }
		public TeamMember[] Members { get; init; } = [];

		[NotNull]
		public Team RemoveMember(int userId)
		{
			// Removes every member with that id; an id that is not a member still yields a copy
			// with the same members.
			return this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
		}
	}

	public record TeamMember(int UserId);

	/// <summary>
	/// A user's settings in the primary team.
	/// </summary>
	public record TeamSettings(int? TeamId);

	public class TeamDatabase
	{
		public TeamDatabase([NotNull] GlobalAppSettings appSettings, [NotNull] Lazy<IUserDatabase> userDatabase)
		{
			_database = new JsonDatabase<Team>(appSettings, "teams");
			_userDatabase = userDatabase;
		}

		[ItemNotNull]
		public Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
		{
			return _database.ReadAsync(cancellationToken);
		}

		[ItemNotNull]
		public Task<Team> SaveAsync([NotNull] Team team, CancellationToken cancellationToken)
		{
			return _database.SaveAsync(team, t => t.Id, (t, id) => t with { Id = id }, cancellationToken);
		}

		/// <summary>
		/// Teams keep no members whose user is gone or marked as deleted.
		/// </summary>
		public async Task UpdateProjectsCreatedByDeletedUser(CancellationToken cancellationToken)
		{
			// All includes archived users and leaves out those marked as deleted, so archived
			// members stay and deleted members are dropped.
			var userIds = (await _userDatabase.Value.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false)).Select(u => u.UserId).ToHashSet();
			await _database.UpdateAsync(teams =>
			{
				for (var i = 0; i < teams.Count; i++)
				{
					// The list slot gets a new record because Team can't be changed; members 1, 2
					// and 5 with users {1, 5} become 1 and 5.
					teams[i] = teams[i] with { Members = teams[i].Members.Where(m => userIds.Contains(m.UserId)).ToArray() };
				}
				// The count is of teams, and every team is rewritten whether or not it lost
				// members.
				return teams.Count;
			}, cancellationToken).ConfigureAwait(false);
		}

		readonly JsonDatabase<Team> _database;
		readonly Lazy<IUserDatabase> _userDatabase;
	}
}
