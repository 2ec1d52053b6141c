/*
 * Gathers everything a personal report needs for one user. It reads the day work summaries first
 * and returns null when the user has none. It then loads the settings, the translation, the
 * productivity and category times and the workplace summaries over the data interval, all filtered
 * to the user. These reads run one after another, and their results go to PersonalReport together
 * with the ranges. The category ids are passed both sorted by name and ordered by total time.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

/// <summary>
/// Reads one user's report data over the data interval, which must hold today and both ranges.
/// </summary>
public class PersonalReportReader(
	DayWorkSummaryReader dayWorkSummaryReader,
	ProductivitySourceDataService productivitySourceDataService,
	CategoriesSourceDataService categoriesSourceDataService,
	DayWorkplaceSummaryReader dayWorkplaceSummaryReader,
	PersonalReportSettingsReader settingsReader,
	GlobalAppSettings globalAppSettings,
	TranslationCache translationCache)
{
	/// <summary>
	/// Null when the user has no activity.
	/// </summary>
	public async Task<PersonalReport?> GetAsync(int userId, DateOnly today, Interval<DateOnly> currentRange, Interval<DateOnly> previousRange, Interval<DateOnly> dataInterval, CancellationToken cancellationToken)
	{
		// This one filter limits every timeline read below to this user.
		var filter = new TimelineFilter([userId]);
		var summaries = await dayWorkSummaryReader.GetAsync(DayWorkSummaryQuery.GroupByUser(dataInterval.Start, dataInterval.End) with { Filter = filter }, cancellationToken).ConfigureAwait(false);
		// The summaries are grouped by user. A missing key means the user had no summaries in the
		// interval, and nothing further is read.
		if (!summaries.TryGetValue(userId, out var dayWorkSummaries))
			return null;

		var settings = await settingsReader.GetAsync(userId, cancellationToken).ConfigureAwait(false);
		var translation = await translationCache.GetTranslationAsync(cancellationToken).ConfigureAwait(false);
		var productivity = await productivitySourceDataService.GetAsync(dataInterval.Start, dataInterval.End, filter, cancellationToken).ConfigureAwait(false);
		var categoriesSourceData = await categoriesSourceDataService.GetAsync(dataInterval.Start, dataInterval.End, filter, cancellationToken).ConfigureAwait(false);
		// The workplace summaries arrive as an async stream and are collected into an array.
		var workplaces = await dayWorkplaceSummaryReader.GetAsync(filter, dataInterval.Start, dataInterval.End, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
		// The categories are sorted by name. The argument after them reorders their ids by total
		// time, descending, in the category times.
		var categories = globalAppSettings.GetSnapshot().GetReportCategories(categoriesSourceData.Translation).OrderBy(a => a.Name).Select(CategoryModel.Create).ToArray();

		return new PersonalReport(
			today,
			currentRange,
			previousRange,
			dayWorkSummaries,
			translation,
			categoriesSourceData.Times,
			categories,
			categories.Select(a => a.Id).GetOrderByTotalTimeDescending(categoriesSourceData.Times).ToArray(),
			productivity.Times,
			ProductivityTypeName.GetAll(translation),
			workplaces,
			settings);
	}
}
