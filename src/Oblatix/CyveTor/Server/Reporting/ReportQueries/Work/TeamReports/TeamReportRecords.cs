using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamReportPeriodicalComparison(TeamReportPeriodicalComparisonPeriod CurrentPeriod, TeamReportPeriodicalComparisonPeriod PreviousPeriod);

/// <summary>
/// A period's figures of the team; the times are the days' before today.
/// </summary>
public record TeamReportPeriodicalComparisonPeriod(
	int WorkDays,
	int ProductivityPct,
	TimeSpanSeconds Overtime,
	int ExpectedWorkDays,
	TimeSpanSeconds WorkTime,
	TimeSpanMinutes ExpectedWorkTime,
	bool IsWorkTimeExpected,
	TeamReportPeriodWorkplace? Workplace,
	int ActivePct);

public record TeamReportPeriodWorkplace(int OfficePct, int RemotePct);

public record TeamReportUpcomingLeave(string DisplayName, string Description, string? LeaveName, string? Color);

/// <summary>
/// A user's days that fell short of the expected work time; Difference is the time short.
/// </summary>
public record TeamReportWorkTimeViolations(string DisplayName, int Violations, TimeSpanSeconds WorkTime, TimeSpanSeconds ExpectedWorkTime, TimeSpanSeconds Overtime)
{
	public TimeSpanSeconds Difference => ExpectedWorkTime - WorkTime;
}

public record TeamReportUserOnLeave(string LeaveName, string Description, string Color);

public record TeamReportMissingData(string DisplayName, int Days);
