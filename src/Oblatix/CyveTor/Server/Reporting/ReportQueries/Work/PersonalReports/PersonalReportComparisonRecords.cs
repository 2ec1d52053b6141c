/*
 * Immutable records pair the personal report figures of two periods, so a current range can be
 * compared with a previous one.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalReportComparison(
    PersonalReportComparisonRange CurrentComparisonRange,
    PersonalReportComparisonRange PreviousComparisonRange);

/// <summary>
/// ProductivityPct and MostProductive are nullable, so a range may lack them, while ActivePct and
/// WorkTimeViolationDays always hold a value.
/// </summary>
public record PersonalReportComparisonRange(
    TimeSpanSeconds Overtime,
    int? ProductivityPct,
    string? MostProductive,
    int ActivePct,
    PersonalReportWorkplace Workplace,
    PersonalReportComparisonStartEndViolations StartEndViolations,
    int WorkTimeViolationDays,
    PersonalReportWorkStatusSingle WorkStatus);
