using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public static class PersonalReportHelper
{
	/// <summary>
	/// The leave of today or of the first later day that has leave, over the following days of the
	/// same leave type; null when the days have none.
	/// </summary>
	public static PersonalReportLeave? GetUpcomingUserLeave(DayWorkSummary[] dayWorkSummaries, DateOnly today, ITranslation translation)
	{
		var days = dayWorkSummaries.Where(a => a.Date >= today).OrderBy(a => a.Date).SkipWhile(a => a.LeaveType == null).ToArray();
		if (days.Length == 0)
			return null;

		var leaveType = days[0].LeaveType;
		var last = days.TakeWhile((a, i) => a.LeaveType?.Id == leaveType.Id && a.Date == days[0].Date.AddDays(i)).Last();
		var name = leaveType.NameTranslationKey == null ? leaveType.Name : translation.Translate(leaveType.NameTranslationKey);
		return new PersonalReportLeave(name, $"{days[0].Date:D} - {last.Date:D}", leaveType.Color);
	}
}
