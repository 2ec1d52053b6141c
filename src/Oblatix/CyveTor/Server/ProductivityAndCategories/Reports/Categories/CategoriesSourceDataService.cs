/*
 * Builds the hourly tagged time per category for a report. GetAsync loads the translation, reads
 * the report categories from settings, collects the filter's users' tag-timeline activities and
 * passes UserHourGroupTime.Create one entry per activity and matching category. The extension then
 * orders category ids by the summed seconds of those times.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories
{
	public record CategoriesSourceData(UserHourGroupTime<int>[] Times, Translation Translation);

	/// <summary>
	/// The tagged time an hour by category id: a tag activity's name is its tag, which the
	/// categories list.
	/// </summary>
	public class CategoriesSourceDataService([NotNull] GlobalAppSettings appSettings, [NotNull] ITimelineService timelineService, [NotNull] TranslationCache translationCache)
	{
		[ItemNotNull]
		public async Task<CategoriesSourceData> GetAsync(DateOnly from, DateOnly to, [NotNull] TimelineFilter filter, CancellationToken cancellationToken = default)
		{
			var translation = await translationCache.GetTranslationAsync(cancellationToken).ConfigureAwait(false);
			var categories = appSettings.GetSnapshot().GetReportCategories(translation);
			var activities = await filter.GetActivitiesAsync(timelineService, TimelineSchema.Tags, cancellationToken).ConfigureAwait(false);
			// An activity counts once for each category listing its tag, so a tag in two
			// categories adds its time to both; categories with null Tags match nothing, and
			// unlisted tags are dropped.
			var times = UserHourGroupTime.Create(activities.SelectMany(a => categories.Where(c => c.Tags?.Contains(a.Activity.Name) == true).Select(c => (a.UserId, a.Activity, c.Id))), from, to);
			return new CategoriesSourceData(times, translation);
		}
	}

	public static class CategoryOrderExtensions
	{
		/// <summary>
		/// The category ids, the one with the most time first.
		/// </summary>
		[NotNull]
		public static IEnumerable<int> GetOrderByTotalTimeDescending([NotNull] this IEnumerable<int> categoryIds, [NotNull] UserHourGroupTime<int>[] times)
		{
			// Ids without time sum to 0 and sort last; OrderByDescending is stable, so ties keep
			// their input order.
			return categoryIds.OrderByDescending(id => times.Where(t => t.Group == id).Sum(t => t.TotalTime.Seconds));
		}
	}
}
