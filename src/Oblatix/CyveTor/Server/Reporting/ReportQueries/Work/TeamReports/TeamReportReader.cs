/*
 * Builds a team report by resolving which users the caller may see, then loading their day work
 * summaries, leave, productivity, workplace and category data and bundling it with display names,
 * a translation and a settings snapshot. GetTeamReport is the entry point and returns null when
 * the filtered users have no day work summaries. Activity sources are read only up to the current
 * date, and each is passed as null when its range would start after that cutoff. The records at
 * the end carry per-user summary rows for the report.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public class TeamReportReader(
	DayWorkSummaryReader dayWorkSummaryReader,
	ProductivitySourceDataService productivitySourceDataService,
	CategoriesSourceDataService categoriesSourceDataService,
	DayWorkplaceSummaryReader dayWorkplaceSummaryReader,
	GlobalAppSettings globalAppSettings,
	IUserDatabase userDatabase,
	TranslationServices.TranslationCache translationCache,
	LeaveService leaveService,
	IMultitenancySettings multitenancySettings,
	ITenantAccessor tenantAccessor,
	ControllerTimelineFilterFactory controllerTimelineFilterFactory)
{
	readonly DayWorkSummaryReader _dayWorkSummaryReader = dayWorkSummaryReader;
	readonly ProductivitySourceDataService _productivitySourceDataService = productivitySourceDataService;
	readonly CategoriesSourceDataService _categoriesSourceDataService = categoriesSourceDataService;
	readonly DayWorkplaceSummaryReader _dayWorkplaceSummaryReader = dayWorkplaceSummaryReader;
	readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
	readonly IUserDatabase _userDatabase = userDatabase;
	readonly TranslationServices.TranslationCache _translationCache = translationCache;
	readonly LeaveService _leaveService = leaveService;
	readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
	readonly ITenantAccessor _tenantAccessor = tenantAccessor;
	readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory = controllerTimelineFilterFactory;

	public async Task<TeamReport?> GetTeamReport(DateOnly currentDate, Interval<DateOnly> currentPeriod, Interval<DateOnly> previousPeriod, int? teamId, int[] userIds, CancellationToken cancellationToken = default)
	{
		// Activity data stops at whichever comes first, today or the period end: for a period
		// ending on the 30th, a current date of the 10th gives the 10th, and the 5th of the next
		// month gives the 30th.
		var activityDataPeriodTo = currentDate < currentPeriod.End ? currentDate : currentPeriod.End;

		// In multitenant mode the requested user ids are replaced by the tenant's own user, and
		// the call fails if the tenant has no user id; teamId is still passed on unchanged.
		if (_multitenancySettings.Enabled)
		{
			var tenantUserId = _tenantAccessor.Tenant.UserId ?? throw new InvalidOperationException("Tenant not set");
			userIds =
			[
				tenantUserId
			];
		}

		// Every later query uses this filter, so data is limited to the users it allows.
		var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(operation: Security.Operation.ViewTimelines, teamId: teamId, userIds: userIds.Select(a => a.ToString()).ToArray(), cancellationToken: cancellationToken);

		// The leave window reaches seven days past the period end so that upcoming leave is
		// included, for example an end on the 30th gives the 7th of the next month.
		var includeUpcomingLeaveIntervalEnd = currentPeriod.End
			.AddDays(7);

		// Work summaries span from the previous period start through the extended leave window, so
		// both periods and the upcoming week come from one query.
		var dayWorkSummaryQuery = DayWorkSummaryQuery.GroupByUser(previousPeriod.Start, includeUpcomingLeaveIntervalEnd) with
		{
			Filter = timelineFilter
		};

		var allDayWorkSummaries = await _dayWorkSummaryReader.GetAsync(dayWorkSummaryQuery, cancellationToken)
			.ConfigureAwait(false);

		// Returning here skips every other source when no user has summaries.
		if (allDayWorkSummaries.Count == 0)
			return null;

		// All leave is loaded, then kept only for filtered users whose leave overlaps the current
		// period start through the extended window.
		var leaves = (await _leaveService.GetAllAsync(cancellationToken)
				.ConfigureAwait(false))
			.Where(a => timelineFilter.UserIds.Contains(a.UserId) && currentPeriod.Start <= a.To && includeUpcomingLeaveIntervalEnd >= a.From)
			.ToArray();

		// Productivity covers both periods, but it is skipped when the current period starts after
		// the cutoff.
		var productivitySourceData = currentPeriod.Start > activityDataPeriodTo ? null : await _productivitySourceDataService.GetAsync(from: previousPeriod.Start, to: activityDataPeriodTo, filter: timelineFilter, cancellationToken: cancellationToken)
			.ConfigureAwait(false);

		// Workplace summaries are skipped only when the previous period already starts after the
		// cutoff.
		var dayWorkplaceSummaries = previousPeriod.Start > activityDataPeriodTo ? null : await _dayWorkplaceSummaryReader.GetAsync(filter: timelineFilter, from: previousPeriod.Start, to: activityDataPeriodTo, cancellationToken: cancellationToken)
			.ToArrayAsync(cancellationToken)
			.ConfigureAwait(false);

		// Category data covers only the current period.
		var categoriesSourceData = currentPeriod.Start > activityDataPeriodTo ? null : await _categoriesSourceDataService.GetAsync(from: currentPeriod.Start, to: activityDataPeriodTo, filter: timelineFilter, cancellationToken: cancellationToken)
			.ConfigureAwait(false);

		var settingsSnapshot = _globalAppSettings.GetSnapshot();

		var categories = categoriesSourceData == null
			? null
			: settingsSnapshot
				.GetReportCategories(categoriesSourceData.Translation)
				.OrderBy(a => a.Name)
				.Select(CategoryModel.Create)
				.ToArray();

		// get order by total time desc
		var categoryDisplayOrder = categories
			?.Select(a => a.Id)
			.GetOrderByTotalTimeDescending(categoriesSourceData.MustNotBeNull().Times)
			.ToArray();

		// Names are looked up only for users that have work summaries; ToDictionary throws if the
		// same UserId is returned twice.
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(allDayWorkSummaries.Keys.ToArray()), cancellationToken: cancellationToken)
			.ConfigureAwait(false);

		var displayNamesByUserId = users.ToDictionary(
			a => a.UserId,
			a => a.DisplayName);

		var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
			.ConfigureAwait(false);

		return new TeamReport(
			currentPeriod: currentPeriod,
			previousPeriod: previousPeriod,
			today: currentDate,
			dayWorkSummariesByUserId: allDayWorkSummaries,
			productivityTimes: productivitySourceData?.Times,
			dayWorkplaceSummaries: dayWorkplaceSummaries,
			displayNamesByUserId: displayNamesByUserId,
			leaves: leaves,
			translation: translation,
			categoryTimes: categoriesSourceData?.Times,
			categories: categories,
			categoryOrder: categoryDisplayOrder,
			snapshot: settingsSnapshot
		);
	}
}

/// <summary>
/// Counts of late arrivals and early leaves for one user, shown by display name.
/// </summary>
public record TeamReportStartEndViolations(string DisplayName, int LateArrivals, int EarlyLeaves);

public record TeamRangeReportSummary(
	TeamReportUpcomingLeave[] UpcomingLeaves,
	TeamReportWorkTimeViolations[] WorkTimeViolations,
	TeamReportStartEndViolations[] StartEndViolations,
	TeamReportUserOnLeave[] UsersOnLeave,
	TeamReportMissingData[] MissingData
);

/// <summary>
/// UsagePct is an integer percentage, while TotalTime is already formatted text.
/// </summary>
public record TeamReportTopCategory(string Name, string Color, int UsagePct, string TotalTime);
