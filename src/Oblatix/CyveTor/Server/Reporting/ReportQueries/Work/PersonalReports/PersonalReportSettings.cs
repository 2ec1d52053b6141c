/*
 * Builds a user's report settings from the current app settings snapshot and the user's first
 * activity date.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

/// <summary>
/// The settings of a user's report; ExpectedWorkTime is null when no work time is expected, and
/// FirstActiveDate null before the user's first activity.
/// </summary>
public record PersonalReportSettings(
	DayOfWeek FirstDayOfWeek,
	DateOnly? FirstActiveDate,
	TimeSpan DayStartShift,
	DisplayHourFormat DisplayHourFormat,
	string DecimalSeparator,
	TimeSpanFormat TimeSpanFormat,
	TimeSpanSeconds? ExpectedWorkTime);

public class PersonalReportSettingsReader([NotNull] GlobalAppSettings appSettings, [NotNull] DayWorkSummaryReader dayWorkSummaryReader)
{
	public async Task<PersonalReportSettings> GetAsync(int userId, CancellationToken cancellationToken)
	{
		// A single snapshot feeds every setting, so all of them come from the same settings state.
		var snapshot = appSettings.GetSnapshot();
		// Null hours per day means that no work time is expected, and it leads to a null
		// ExpectedWorkTime.
		var hours = snapshot.GetUserWorkTime(userId).ExpectedHoursPerDay;
		// The expected hours become whole seconds, truncated by the cast, so 7.5 hours gives 27000
		// seconds. The first activity date is awaited while the arguments are built, in between
		// the other settings.
		return new PersonalReportSettings(
			snapshot.GetGeneralFirstDayOfWeek(),
			await dayWorkSummaryReader.GetFirstActivityDateAsync(userId, cancellationToken).ConfigureAwait(false),
			snapshot.GetGeneralDayStartShift(),
			snapshot.GetDisplayHourFormat(),
			snapshot.GetDisplayDecimalSeparator(),
			snapshot.GetDisplayStatisticsTimeSpanFormat(),
			hours == null ? null : new TimeSpanSeconds((int)(hours.Value * 3600)));
	}
}
