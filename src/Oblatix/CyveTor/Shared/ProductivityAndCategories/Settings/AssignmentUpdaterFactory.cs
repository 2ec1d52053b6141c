using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings
{
	/// <summary>
	/// A category's productivity for a team, or for a user of the team (UserId set); a user takes
	/// the assignments of the primary team.
	/// </summary>
	public record Assignment(int? UserId, int TeamId, string Category, string Productivity);

	public class AssignmentUpdaterFactory
	{
		public AssignmentUpdaterFactory([NotNull] GlobalAppSettings appSettings)
		{
			_database = new JsonDatabase<Assignment>(appSettings, "assignments");
		}

		/// <summary>
		/// Replaces the user's assignments with the team's; gives their count.
		/// </summary>
		public Task<int> UserChanged([NotNull] ServerUser user, [NotNull] Team team)
		{
			return _database.UpdateAsync(items =>
			{
				items.RemoveAll(a => a.UserId == user.UserId);
				var userAssignments = items.Where(a => a.UserId == null && a.TeamId == team.Id).Select(a => a with { UserId = user.UserId }).ToArray();
				items.AddRange(userAssignments);
				return userAssignments.Length;
			}, CancellationToken.None);
		}

		[ItemNotNull]
		public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
		{
			return Task.FromResult(new AssignmentUpdater(_database));
		}

		readonly JsonDatabase<Assignment> _database;
	}

	/// <summary>
	/// Collects deletions; CommitAsync writes them at once.
	/// </summary>
	public class AssignmentUpdater : IDisposable
	{
		internal AssignmentUpdater([NotNull] JsonDatabase<Assignment> database)
		{
			_database = database;
		}

		public void DeleteAll()
		{
			DeleteRange(_ => true);
		}

		public void DeleteRange([NotNull] Predicate<Assignment> match)
		{
			_deletions.Add(match);
		}

		public Task CommitAsync(CancellationToken cancellationToken)
		{
			return _database.UpdateAsync(items => _deletions.Sum(items.RemoveAll), cancellationToken);
		}

		public void Dispose()
		{
			_deletions.Clear();
		}

		readonly JsonDatabase<Assignment> _database;
		readonly List<Predicate<Assignment>> _deletions = [];
	}
}
