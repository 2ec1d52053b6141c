/*
 * Shapes a user's personal report into the data that the summary mail template renders: URLs,
 * translated labels, and text models built from the report records. The static Create methods do
 * the formatting, taking the translation or the decimal separator from the caller. UpcomingLeave
 * and Categories are nullable sections of the data model.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportMailDataModel(
	string UserName,
	PersonalReportMailUrlsModel Urls,
	PersonalReportMailTranslationsModel Translations,
	PersonalReportMailLeaveModel? UpcomingLeave,
	PersonalReportMailComparisonModel Comparison,
	PersonalReportStartEndViolationsModel StartEndViolations,
	PersonalReportWorkTimeViolationsModel WorkTimeViolations,
	PersonalReportWorkStatusModel WorkStatus,
	PersonalReportReportMailCategoriesModel? Categories);

public record PersonalReportMailUrlsModel(string LeaveUrl, string StartEndUrl, string OvertimeUrl, string AttendanceUrl, string WorkplacesUrl, string ProductivityUrl, string ActiveTimeUrl, string CategoriesUrl,
	string TotalHoursUrl);

public record PersonalReportMailTranslationsModel(string OvertimeBalance, string Weekly, string Monthly, string CurrentPeriod, string PreviousPeriod, string Leave, string NoUpcomingLeave, string NoCategories,
	string Top3Categories, string StartEndViolations, string WorkTimeViolations, string WorkStatus, string ActualWorkTime, string ExpectedWorkTime, string Difference, string LateArrivalTitle,
	string EarlyLeaveTitle, string MissingData, string AtWork, string TotalWorkHours);

/// <summary>
/// The upcoming leave section; HasLeave false shows that no leave is coming.
/// </summary>
public record PersonalReportMailLeaveModel(bool HasLeave, string? Name, string? Dates, string? Color)
{
	public static PersonalReportMailLeaveModel Create(PersonalReportLeave? leave)
	{
		// A null leave gives HasLeave false and null fields. Otherwise the leave's Description,
		// which holds its date range, becomes Dates.
		return new PersonalReportMailLeaveModel(leave != null, leave?.Name, leave?.Description, leave?.Color);
	}
}

/// <summary>
/// The days of the current period, as lists of dates.
/// </summary>
public record PersonalReportStartEndViolationsModel(string LateArrivalDays, string EarlyLeaveDays)
{
	public static PersonalReportStartEndViolationsModel Create(PersonalReportStartEndViolations violations, ITranslation translation)
	{
		// An empty list becomes the translated "summaryReportMail.none". Otherwise the days are
		// printed as ISO dates joined by ", ", so two days give "yyyy-MM-dd, yyyy-MM-dd".
		string Days(IReadOnlyList<DateOnly> days) => days.Count == 0 ? translation.Translate("summaryReportMail.none") : string.Join(", ", days.Select(d => d.ToString("O")));
		return new PersonalReportStartEndViolationsModel(Days(violations.LateArrivalDays), Days(violations.EarlyLeaveDays));
	}
}

/// <summary>
/// The hours of the current period ("37.5h"), with the decimal separator of the settings.
/// </summary>
public record PersonalReportWorkTimeViolationsModel(string ActualWorkTime, string ExpectedWorkTime, string Difference)
{
	public static PersonalReportWorkTimeViolationsModel Create(PersonalReportWorkTimeViolations violations, string decimalSeparator)
	{
		// Seconds are divided by 3600 and printed with at most two decimals in the invariant
		// culture, then "." is swapped for the separator from the settings. For example, 135000 s
		// gives "37,5h" with a "," separator, 3600 s gives "1h", and 1000 s gives "0.28h".
		string Hours(TimeSpanSeconds time) => (time.Seconds / 3600m).ToString("0.##", CultureInfo.InvariantCulture).Replace(".", decimalSeparator) + "h";
		return new PersonalReportWorkTimeViolationsModel(Hours(violations.ActualWorkTime), Hours(violations.ExpectedWorkTime), Hours(violations.Difference));
	}
}

/// <summary>
/// Pairs the current and the previous period's day counts; Create only wraps them.
/// </summary>
public record PersonalReportWorkStatusModel(PersonalReportWorkStatusSingle Current, PersonalReportWorkStatusSingle Previous)
{
	public static PersonalReportWorkStatusModel Create(PersonalReportWorkStatusSingle current, PersonalReportWorkStatusSingle previous)
	{
		return new PersonalReportWorkStatusModel(current, previous);
	}
}

/// <summary>
/// The top three categories of each period; a period without categories has none.
/// </summary>
public record PersonalReportReportMailCategoriesModel(PersonalReportCategoriesComparisonCategory[] Current, PersonalReportCategoriesComparisonCategory[] Previous)
{
	public static PersonalReportReportMailCategoriesModel Create(PersonalReportCategoriesComparison comparison)
	{
		// A null top list becomes an empty array, so both arrays are always non-null.
		return new PersonalReportReportMailCategoriesModel(comparison.CurrentDayTopCategories ?? [], comparison.PreviousDayTopCategories ?? []);
	}
}
