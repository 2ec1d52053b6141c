using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity
{
	public record ProductivitySourceData(UserHourGroupTime<ProductivityType>[] Times);

	/// <summary>
	/// The application time an hour by productivity: an application activity's group is its
	/// application, whose productivity the settings give.
	/// </summary>
	public class ProductivitySourceDataService([NotNull] GlobalAppSettings appSettings, [NotNull] ITimelineService timelineService)
	{
		[ItemNotNull]
		public async Task<ProductivitySourceData> GetAsync(DateOnly from, DateOnly to, [NotNull] TimelineFilter filter, CancellationToken cancellationToken = default)
		{
			var productivity = appSettings.GetSnapshot().GetProductivityApplications();
			var activities = await filter.GetActivitiesAsync(timelineService, TimelineSchema.Applications, cancellationToken).ConfigureAwait(false);
			return new ProductivitySourceData(UserHourGroupTime.Create(activities.Select(a => (a.UserId, a.Activity, productivity.GetValueOrDefault(a.Activity.Group ?? ""))), from, to));
		}
	}

	public static class ProductivityTimesExtensions
	{
		/// <summary>
		/// The selector's result for the productive and the unproductive time of the times.
		/// </summary>
		public static T SumProductivityTimes<T>([NotNull] this IEnumerable<UserHourGroupTime<ProductivityType>> times, [NotNull] Func<TimeSpanSeconds, TimeSpanSeconds, T> selector)
		{
			var all = times.ToArray();
			return selector(all.Where(t => t.Group == ProductivityType.Productive).Sum(t => t.TotalTime), all.Where(t => t.Group == ProductivityType.Unproductive).Sum(t => t.TotalTime));
		}
	}
}
