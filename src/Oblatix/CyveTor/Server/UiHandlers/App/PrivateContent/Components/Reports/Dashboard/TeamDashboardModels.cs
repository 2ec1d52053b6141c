/*
 * Defines the records the team dashboard sends to the UI. Most of them copy a team report record
 * field by field through a static Create. The periodical comparison pairs a current and a previous
 * period. Each period carries work days, productivity, overtime, work and expected time, an
 * optional office/remote split and an active percentage.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

public record TeamDashboardPeriodicalComparisonModel(TeamDashboardPeriodicalComparisonPeriodModel CurrentPeriod, TeamDashboardPeriodicalComparisonPeriodModel PreviousPeriod);

public record TeamDashboardWorkplaceModel(int OfficePct, int RemotePct);

/// <summary>
/// ExpectedWorkTime is in minutes, while WorkTime and Overtime are in seconds, so compare them only
/// after converting the units.
/// </summary>
public record TeamDashboardPeriodicalComparisonPeriodModel(int WorkDays, int ProductivityPct, TimeSpanSeconds Overtime, int ExpectedWorkDays, TimeSpanSeconds WorkTime, TimeSpanMinutes ExpectedWorkTime, bool IsWorkTimeExpected, TeamDashboardWorkplaceModel? Workplace, int ActivePct)
{
	public static TeamDashboardPeriodicalComparisonPeriodModel Create(TeamReportPeriodicalComparisonPeriod period) =>
		new(period.WorkDays, period.ProductivityPct, period.Overtime, period.ExpectedWorkDays, period.WorkTime, period.ExpectedWorkTime, period.IsWorkTimeExpected,
			period.Workplace == null ? null : new TeamDashboardWorkplaceModel(period.Workplace.OfficePct, period.Workplace.RemotePct), period.ActivePct);
}

public record TeamDashboardStartEndViolationsModel(string DisplayName, int LateArrivals, int EarlyLeaves)
{
	/// <summary>
	/// LateArrivals and EarlyLeaves are per-person counts taken straight from the report.
	/// </summary>
	public static TeamDashboardStartEndViolationsModel Create(TeamReportStartEndViolations violations) => new(violations.DisplayName, violations.LateArrivals, violations.EarlyLeaves);
}

public record TeamDashboardWorkTimeViolationsModel(string DisplayName, int Violations, TimeSpanSeconds WorkTime, TimeSpanSeconds ExpectedWorkTime, TimeSpanSeconds Difference)
{
	/// <summary>
	/// Difference is copied from the report, not recomputed from WorkTime and ExpectedWorkTime
	/// here.
	/// </summary>
	public static TeamDashboardWorkTimeViolationsModel Create(TeamReportWorkTimeViolations violations) => new(violations.DisplayName, violations.Violations, violations.WorkTime, violations.ExpectedWorkTime, violations.Difference);
}

public record TeamDashboardUpcomingLeavesModel(string DisplayName, string Description, string? LeaveName, string? Color)
{
	/// <summary>
	/// LeaveName and Color may be null when the report leaves them unset.
	/// </summary>
	public static TeamDashboardUpcomingLeavesModel Create(TeamReportUpcomingLeave leave) => new(leave.DisplayName, leave.Description, leave.LeaveName, leave.Color);
}

public record TeamDashboardTopCategoryModel(string Name, string Color, int UsagePct, string TotalTime)
{
	/// <summary>
	/// TotalTime arrives from the report as an already formatted string, next to the numeric
	/// UsagePct.
	/// </summary>
	public static TeamDashboardTopCategoryModel Create(TeamReportTopCategory category) => new(category.Name, category.Color, category.UsagePct, category.TotalTime);
}
