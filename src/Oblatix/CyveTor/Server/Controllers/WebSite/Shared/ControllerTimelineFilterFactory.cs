using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared
{
	/// <summary>
	/// The users whose timelines a report reads.
	/// </summary>
	public record TimelineFilter(int[] UserIds)
	{
		/// <summary>
		/// The activities of the users' timelines of the schema, with their owners.
		/// </summary>
		[ItemNotNull]
		public async Task<(int UserId, TimelineActivity Activity)[]> GetActivitiesAsync([NotNull] ITimelineService timelineService, [NotNull] TimelineSchema schema, CancellationToken cancellationToken)
		{
			return GetActivities(await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false), schema);
		}

		[NotNull]
		public (int UserId, TimelineActivity Activity)[] GetActivities([NotNull] IEnumerable<Timeline> timelines, [NotNull] TimelineSchema schema)
		{
			return timelines
				.Where(t => t.Schema == schema && UserIds.Contains(t.OwnerId))
				.SelectMany(t => t.Activities.Select(a => (t.OwnerId, a)))
				.ToArray();
		}
	}

	/// <summary>
	/// A filter for the request's user: the given team's members and users (everyone when neither
	/// is given), of them only those on whom the user may perform the operation.
	/// </summary>
	public class ControllerTimelineFilterFactory([NotNull] IUserAccessor userAccessor, [NotNull] IUserDatabase userDatabase, [NotNull] TeamDatabase teamDatabase, [NotNull] AuthorizationReader authorizationReader)
	{
		[ItemNotNull]
		public async Task<TimelineFilter> CreateTimelineFilterAsync(Operation operation, int? teamId, [CanBeNull] string[] userIds, CancellationToken cancellationToken = default)
		{
			var users = await userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
			var members = teamId == null ? [] : (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.Id == teamId).SelectMany(t => t.Members).Select(m => m.UserId).ToArray();
			var selected = teamId == null && (userIds == null || userIds.Length == 0)
				? users
				: users.Where(u => members.Contains(u.UserId) || userIds?.Contains(u.UserId.ToString()) == true).ToArray();
			var targets = await authorizationReader.GetTargetUsersForOperationAsync(AuthorizationUser.Create(userAccessor.User), operation, selected, cancellationToken).ConfigureAwait(false);
			return new TimelineFilter(targets.Select(u => u.UserId).ToArray());
		}
	}
}
