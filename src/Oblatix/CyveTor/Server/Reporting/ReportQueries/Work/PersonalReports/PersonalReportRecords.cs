/*
 * Plain records and enums that carry the parts of a personal report: violations, category
 * comparisons, untagged time, work history by day, week and month, productivity, overtime
 * balances, workplace shares and work status counts.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

/// <summary>
/// A leave with its (translated) type name, its dates as the description and its color.
/// </summary>
public record PersonalReportLeave(string Name, string Description, string Color);

/// <summary>
/// PersonalReportStartEndViolationsModel.Create prints each list as ISO dates, or as the translated
/// none when the list is empty.
/// </summary>
public record PersonalReportStartEndViolations(IReadOnlyList<DateOnly> LateArrivalDays, IReadOnlyList<DateOnly> EarlyLeaveDays);

/// <summary>
/// PersonalReportWorkTimeViolationsModel.Create prints each of these as hours with at most two
/// decimals.
/// </summary>
public record PersonalReportWorkTimeViolations(TimeSpanSeconds ActualWorkTime, TimeSpanSeconds ExpectedWorkTime, TimeSpanSeconds Difference);

/// <summary>
/// Both top lists can be null; PersonalReportReportMailCategoriesModel.Create turns a null list
/// into an empty array.
/// </summary>
public record PersonalReportCategoriesComparison(PersonalReportCategoriesComparisonCategory[]? CurrentDayTopCategories, PersonalReportCategoriesComparisonCategory[]? PreviousDayTopCategories);

public record PersonalReportCategoriesComparisonCategory(string Name, string Color, int UsagePct);

public record PersonalReportUntaggedTime(PersonalReportUntaggedTimeDay[] Days, DateOnly From, DateOnly To);

public record PersonalReportUntaggedTimeDay(DateOnly Date, TimeSpanSeconds ComputerUsageDayDuration, TimeSpanSeconds UntaggedTime, DayWorkTypeInfoViewModel DayType);

public record PersonalReportWorkHistory(DateOnly From, DateOnly To, PersonalReportWorkHistoryDay[] Days, PersonalReportWorkHistoryPeriod[] Weeks, PersonalReportWorkHistoryPeriod[] Months);

public record PersonalReportWorkHistoryDay(DateOnly Date, DayWorkTypeInfoViewModel DayType, TimeSpanSeconds WorkTime, TimeSpanSeconds ExpectedWorkTime, TimeSpanSeconds Overtime, bool IsBeforeFirstActiveDate, LeaveTypeWithTranslatedName? Leave, PersonalReportWorkHistoryType Type);

/// <summary>
/// GoalAchieved is nullable, so a period can carry no verdict at all.
/// </summary>
public record PersonalReportWorkHistoryPeriod(PersonalReportWorkHistoryPeriodEnum Period, DateOnly From, DateOnly To, TimeSpanSeconds WorkTime, TimeSpanSeconds ExpectedWorkTime, TimeSpanSeconds Overtime, bool? GoalAchieved);

public enum PersonalReportWorkHistoryPeriodEnum
{
	Week,
	Month
}

public enum PersonalReportWorkHistoryType
{
	NoStatus,
	Unknown,
	Leave,
	NotInsideFirstActiveTime,
	ExpectedWorktimeAchieved,
	ExpectedWorktimeNotAchieved
}

public record PersonalReportTodayProductivity(int ProductivityPctToday, int ProductivityPctPreviousWorkDay);

public record PersonalReportWeekMonthOvertimeBalance(TimeSpanSeconds WeeklyOvertimeBalance, TimeSpanSeconds MonthlyOvertimeBalance);

public record PersonalReportWorkplace(int OfficePct, int RemotePct);

public record PersonalReportComparisonStartEndViolations(int StartTimeViolationDays, int EndTimeViolationDays);

/// <summary>
/// Day counts of one period; PersonalReportWorkStatusModel pairs a current one with a previous one
/// for the mail.
/// </summary>
public record PersonalReportWorkStatusSingle(int AtWorkDays, int OnLeaveDays, int MissingDataDays);
