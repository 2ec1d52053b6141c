using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// Today's work time so far, the expected one, and the first and last moment of activity.
/// </summary>
public record PersonalDashboardTodayWorkTimeModel(TimeSpanSeconds WorkTime, TimeSpanSeconds ExpectedWorkTime, TimeOnly? Start, TimeOnly? End)
{
	public static PersonalDashboardTodayWorkTimeModel Create(DayWorkSummary day) => new(day.WorkTime, day.ExpectedWorkTime, day.Start, day.End);
}

public record PersonalDashboardTodayProductivityModel(int ProductivityPctToday, int ProductivityPctPreviousWorkDay);

public record PersonalDashboardTodayOvertimeBalanceModel(TimeSpanSeconds WeeklyOvertimeBalance, TimeSpanSeconds MonthlyOvertimeBalance);

public record PersonalDashboardTodayLeaveModel(string Name, string Description);

public record PersonalDashboardMonthWorkplaceModel(int OfficePct, int RemotePct);

public record PersonalDashboardMonthStartEndViolationsModel(int StartTimeViolationDays, int EndTimeViolationDays);

public record PersonalDashboardMonthWorkStatusModel(int AtWorkDays, int OnLeaveDays, int MissingDataDays);

public record PersonalDashboardMonthTopCategoryModel(string Name, string Color, int UsagePct);

public record PersonalDashboardMonthlyComparisonModel(PersonalDashboardMonthlyComparisonMonthModel CurrentMonth, PersonalDashboardMonthlyComparisonMonthModel PreviousMonth)
{
	/// <summary>
	/// From the start of the previous month to the date.
	/// </summary>
	public static Interval<DateOnly> GetDataDateInterval(DateOnly date) => new(date.AddMonths(-1).MonthStart(), date);
}

public record PersonalDashboardUntaggedTimeModel(DateOnly From, DateOnly To, PersonalReportUntaggedTimeDay[] Days)
{
	/// <summary>
	/// The date's month and the two before it, in full.
	/// </summary>
	public static Interval<DateOnly> GetDataDateInterval(DateOnly date) => new(date.MonthEnd().AddMonths(-2).MonthStart(), date.MonthEnd());

	public static PersonalDashboardUntaggedTimeModel Create(PersonalReportUntaggedTime data) => new(data.From, data.To, data.Days);
}

public record PersonalDashboardWorkHistoryModel(DateOnly From, DateOnly To, PersonalReportWorkHistoryDay[] Days, PersonalReportWorkHistoryPeriod[] Weeks, PersonalReportWorkHistoryPeriod[] Months)
{
	/// <summary>
	/// The date's month and the two before it, in full.
	/// </summary>
	public static Interval<DateOnly> GetDataDateInterval(DateOnly date) => PersonalDashboardUntaggedTimeModel.GetDataDateInterval(date);

	public static PersonalDashboardWorkHistoryModel Create(PersonalReportWorkHistory data) => new(data.From, data.To, data.Days, data.Weeks, data.Months);
}
