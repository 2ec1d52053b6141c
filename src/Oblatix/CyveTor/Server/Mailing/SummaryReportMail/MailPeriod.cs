using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public enum MailReportPeriod
{
	Weekly,
	Monthly,
	Annual
}

/// <summary>
/// The periods that a summary mail compares: the current one, the period that holds the date, and
/// the whole period before it. The current one ends at the date, or at its own end when forced.
/// </summary>
public class MailPeriod
{
	public MailPeriod(MailReportPeriod reportPeriod, DateOnly date, DayOfWeek firstDayOfWeek, bool forceCurrentPeriod)
	{
		Func<DateOnly, Interval<DateOnly>> periodOf = reportPeriod switch
		{
			MailReportPeriod.Weekly => d => Interval.Create(d.WeekStart(firstDayOfWeek), d.WeekEnd(firstDayOfWeek)),
			MailReportPeriod.Monthly => d => Interval.Create(d.MonthStart(), d.MonthEnd()),
			MailReportPeriod.Annual => d => Interval.Create(new DateOnly(d.Year, 1, 1), new DateOnly(d.Year, 12, 31)),
			_ => throw new ArgumentOutOfRangeException(nameof(reportPeriod))
		};
		ReportPeriod = reportPeriod;
		Current = periodOf(date);
		if (!forceCurrentPeriod)
		{
			Current = Interval.Create(Current.Start, date);
		}
		Previous = periodOf(Current.Start.AddDays(-1));
	}

	public MailReportPeriod ReportPeriod { get; }

	[NotNull]
	public Interval<DateOnly> Current { get; }

	[NotNull]
	public Interval<DateOnly> Previous { get; }
}

public static class ReportMailLeaveHelper
{
	/// <summary>
	/// Upcoming leave goes into the weekly and monthly mails; the annual one looks back only.
	/// </summary>
	public static bool IncludeLeaveInReport(MailReportPeriod period)
	{
		return period is MailReportPeriod.Weekly or MailReportPeriod.Monthly;
	}
}
