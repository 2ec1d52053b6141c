using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Workplaces
{
	/// <summary>
	/// A user's active time of a day in the office and remote; null where none.
	/// </summary>
	public record DayWorkplaceSummary(int UserId, DateOnly Date, WorkplaceTime Office, WorkplaceTime Remote);

	public record WorkplaceTime(TimeSpanSeconds ActiveTime);

	/// <summary>
	/// Reads the workplace from the group of the active computer usage: "Office" or "Remote".
	/// </summary>
	public class DayWorkplaceSummaryReader([NotNull] ITimelineService timelineService)
	{
		public const string Office = "Office";
		public const string Remote = "Remote";

		/// <summary>
		/// The users' days, from From to To, that have office or remote time.
		/// </summary>
		public async IAsyncEnumerable<DayWorkplaceSummary> GetAsync([NotNull] TimelineFilter filter, DateOnly from, DateOnly to, [EnumeratorCancellation] CancellationToken cancellationToken = default)
		{
			var active = (await filter.GetActivitiesAsync(timelineService, TimelineSchema.ComputerUsage, cancellationToken).ConfigureAwait(false))
				.Where(a => a.Activity.Name == DayWorkSummaryReader.ActiveActivityName)
				.ToLookup(a => (a.UserId, a.Activity.Group), a => a.Activity);
			foreach (var userId in filter.UserIds.Distinct())
			{
				foreach (var date in from.Through(to))
				{
					var office = GetTime(userId, date, Office);
					var remote = GetTime(userId, date, Remote);
					if (office != null || remote != null)
					{
						yield return new DayWorkplaceSummary(userId, date, office, remote);
					}
				}
			}

			WorkplaceTime GetTime(int userId, DateOnly date, string workplace)
			{
				var time = DayWorkSummaryReader.Length(DayWorkSummaryReader.Merge(active[(userId, workplace)], date));
				return time == TimeSpanSeconds.Zero ? null : new WorkplaceTime(time);
			}
		}
	}
}
