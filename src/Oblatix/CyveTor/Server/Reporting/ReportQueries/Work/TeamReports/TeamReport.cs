/*
 * Builds a team dashboard report from per-user day work summaries, productivity, workplace and
 * category times, and leave records, all given to the constructor. GetComparison computes the same
 * team-wide metrics for the current and the previous period. GetTeamReportSummary walks each named
 * user through five per-user checks and ranks some of the results. GetTop3Categories builds the
 * category donut chart and keeps its largest slices. No method changes the constructor state, so
 * the public methods can be called in any order.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

/// <summary>
/// Both periods are inclusive of their start and end dates, and today splits completed days from
/// days still to come.
/// </summary>
public class TeamReport(
	Interval<DateOnly> currentPeriod,
	Interval<DateOnly> previousPeriod,
	DateOnly today,
	IReadOnlyDictionary<int, DayWorkSummary[]> dayWorkSummariesByUserId,
	UserHourGroupTime<ProductivityType>[]? productivityTimes,
	DayWorkplaceSummary[]? dayWorkplaceSummaries,
	IReadOnlyDictionary<int, string> displayNamesByUserId,
	Leave[] leaves,
	ITranslation translation,
	UserHourGroupTime<int>[]? categoryTimes,
	IReadOnlyList<CategoryModel>? categories,
	int[]? categoryOrder,
	IGlobalAppSettingsSnapshot snapshot)
{
	public TeamReportPeriodicalComparison GetComparison()
	{
		var currentPeriodComparisonPeriod = GetComparisonPeriod(currentPeriod);
		var previousPeriodComparisonPeriod = GetComparisonPeriod(previousPeriod);

		return new TeamReportPeriodicalComparison(currentPeriodComparisonPeriod, previousPeriodComparisonPeriod);
	}

	/// <summary>
	/// Summaries of all users are merged before filtering, so every value here describes the whole
	/// team for the given period.
	/// </summary>
	private TeamReportPeriodicalComparisonPeriod GetComparisonPeriod(Interval<DateOnly> period)
	{
		var allDaySummaries = dayWorkSummariesByUserId.Values.SelectMany(static summaries => summaries).ToArray();
		var daySummaries = allDaySummaries.Where(summary => summary.Date >= period.Start && summary.Date <= period.End).ToArray();
		var periodProductivityTimes = productivityTimes?.Where(time => time.Date >= period.Start && time.Date <= period.End).ToArray();
		var periodWorkplaces = dayWorkplaceSummaries?.Where(workplace => workplace.Date >= period.Start && workplace.Date <= period.End).ToArray();

		// A total of zero yields 0 and avoids dividing by zero. For example, 1800 productive
		// seconds out of 7200 total gives 1800 * 100 / 7200 = 25 percent, rounded to an integer by
		// Convert.ToInt32.
		var periodTotalTimeInSeconds = periodProductivityTimes?.Sum(static time => (int)time.TotalTime) ?? 0;
		var productivityPct = periodTotalTimeInSeconds == 0
			? 0
			: Convert.ToInt32((long)periodProductivityTimes.MustNotBeNull(nameof(periodProductivityTimes)).SumProductivityTimes<TimeSpanSeconds>(static (productive, _) => productive) * 100.0M / periodTotalTimeInSeconds);

		// Only days before today feed overtime, work time and expected work time, so a day still
		// in progress does not lower the totals.
		var pastDays = daySummaries.Where(summary => summary.Date < today).ToArray();
		var overtime = pastDays.Where(summary => summary.Date < today).Sum(static summary => summary.Overtime);

		// Counts distinct dates, not user-days: two members working on the same date add one work
		// day.
		var workDays = daySummaries.Where(static summary => summary.WorkTime > TimeSpanSeconds.Zero).DistinctBy(static day => day.Date).Count();

		// Counts distinct dates in the period that are neither weekend nor work-free, including
		// dates after today.
		var expectedWorkDays = daySummaries.Where(static summary => summary is not null && !summary.IsWeekend && summary.IsWorkFreeDay == false).DistinctBy(static day => day.Date).Count();

		var workTime = pastDays.Sum(static summary => summary.WorkTime);
		// The resulting minutes also decide the has-expected-time flag passed below, which is true
		// only when this is above zero.
		var expectedWorkTime = (TimeSpanMinutes)pastDays.Sum(static summary => summary.ExpectedWorkTime);

		// Office and remote shares are percentages of their sum. For example, 3600 office seconds
		// and 1200 remote seconds give 75 and 25. With no workplace time, no workplace entry is
		// reported.
		var officeWorkTime = periodWorkplaces?.Sum(static workplace => workplace.Office?.ActiveTime) ?? TimeSpanSeconds.Zero;
		var remoteWorkTime = periodWorkplaces?.Sum(static workplace => workplace.Remote?.ActiveTime) ?? TimeSpanSeconds.Zero;
		var totalWorkplaceTime = officeWorkTime + remoteWorkTime;
		var periodWorkplace = totalWorkplaceTime == TimeSpanSeconds.Zero
			? null
			: new TeamReportPeriodWorkplace(
				Convert.ToInt32((long)officeWorkTime * 100.0M / (int)totalWorkplaceTime),
				Convert.ToInt32((long)remoteWorkTime * 100.0M / (int)totalWorkplaceTime));


		// Active time as a percentage of day duration over every summary in the period, today
		// included. For example, 6 active hours in 8 hours of duration gives 75.
		var hours = daySummaries.Sum(static summary => (decimal)summary.DayDuration.TotalHours);
		var percent = hours == 0.0M ? 0 : Convert.ToInt32((decimal)daySummaries.Sum(static summary => summary.ActiveTime).TotalHours * 100.0M / hours);


		return new TeamReportPeriodicalComparisonPeriod(workDays, productivityPct, overtime, expectedWorkDays, workTime, expectedWorkTime, expectedWorkTime > TimeSpanMinutes.Zero, periodWorkplace, percent);
	}

	public TeamRangeReportSummary GetTeamReportSummary()
	{
		var teamReportUpcomingLeaves = new List<TeamReportUpcomingLeave>();
		var teamReportWorkTimesViolations = new List<TeamReportWorkTimeViolations>();
		var teamReportStartEndViolations = new List<TeamReportStartEndViolations>();
		var teamReportUserOnLeaves = new List<TeamReportUserOnLeave>();
		var teamReportMissingData = new List<TeamReportMissingData>();

		// Users without a display name are left out of every list.
		foreach (var (userId, allDaySummaries) in dayWorkSummariesByUserId)
		{
			if (displayNamesByUserId.TryGetValue(userId, out var displayName) == false)
			{
				continue;
			}

			// The four checks below use only the current period, but the upcoming-leave check gets
			// all summaries so it can find leave after the period ends.
			var daySummaries = allDaySummaries.Where(summary => summary.Date >= currentPeriod.Start && summary.Date <= currentPeriod.End).ToArray();

			var ul = GetUpcomingLeave(allDaySummaries, userId, displayName);
			if (ul != null)
			{
				teamReportUpcomingLeaves.Add(ul);
			}

			var wtv = GetWorkTimeViolations(daySummaries, displayName);
			if (wtv != null)
			{
				teamReportWorkTimesViolations.Add(wtv);
			}

			var sev = GetStartEndViolations(daySummaries, displayName);
			if (sev != null)
			{
				teamReportStartEndViolations.Add(sev);
			}

			var uol = GetUserOnLeave(daySummaries, userId, displayName);
			if (uol != null)
			{
				teamReportUserOnLeaves.Add(uol);
			}

			var tmd = GetMissingData(daySummaries, displayName);
			if (tmd != null)
			{
				teamReportMissingData.Add(tmd);
			}
		}

		// Work time violations are ranked by difference, start/end violations by late arrivals and
		// then by early leaves, and missing data by days, each keeping at most three entries. The
		// upcoming-leave and on-leave lists are not cut down.
		return new TeamRangeReportSummary(
			teamReportUpcomingLeaves.ToArray(),
			teamReportWorkTimesViolations.OrderByDescending(static violation => violation.Difference).Take(3).ToArray(),
			teamReportStartEndViolations.OrderByDescending(static violation => violation.LateArrivals).ThenByDescending(static violation => violation.EarlyLeaves).Take(3).ToArray(),
			teamReportUserOnLeaves.ToArray(),
			teamReportMissingData.OrderByDescending(static missing => missing.Days).Take(3).ToArray());
	}

	public TeamReportTopCategory[]? GetTop3Categories()
	{
		// Without category times, categories and their order, no chart can be built and null is
		// returned.
		if (categoryTimes == null || categories == null || categoryOrder == null)
		{
			return null;
		}

		var donutChart = CategoriesDonutChartModel.Create(categoryTimes, categories, categoryOrder, translation, snapshot.GetDisplayDecimalSeparator(), snapshot.GetDisplayStatisticsTimeSpanFormat());

		// Slices with zero percent are dropped, and the percent is rounded to an integer for
		// display.
		return donutChart?.Values.Where(static value => value.Percent > 0).OrderByDescending(static value => value.Percent).Take(3)
			.Select(value => new TeamReportTopCategory(value.Name, value.Color, Convert.ToInt32(value.Percent), value.TooltipValue)).ToArray();
	}

	private TeamReportUpcomingLeave? GetUpcomingLeave(DayWorkSummary[] allDaySummaries, int userId, string displayName)
	{
		// When the user is not on leave today, the first summary with a leave type in the next
		// seven days is used. When the user is on leave today, the user's first leave record
		// starting after today is used, with no seven-day limit, and its start date's summary is
		// picked.
		var todayDayWorkSummary = allDaySummaries.SingleOrDefault(summary => summary.Date == today);
		var nextLeaveDaySummary = todayDayWorkSummary?.LeaveType == null
			? allDaySummaries.FirstOrDefault(summary => summary.Date > today && summary.Date <= today.AddDays(7) && summary.LeaveType != null)
			: leaves.FirstOrDefault(candidate => candidate.From > today && candidate.UserId == userId) is { } nextLeave
				? allDaySummaries.FirstOrDefault(summary => summary.Date == nextLeave.From)
				: null;
		if (nextLeaveDaySummary == null)
		{
			return null;
		}

		// The leave record must start exactly on the picked date. If no record does, the user gets
		// no upcoming-leave entry.
		var leave = leaves.SingleOrDefault(candidate => candidate.From == nextLeaveDaySummary.Date && candidate.UserId == userId);
		if (leave == null)
		{
			return null;
		}

		// The D format writes both dates in the long date pattern of the current culture.
		return new TeamReportUpcomingLeave(displayName, $"{leave.From:D} - {leave.To:D}", nextLeaveDaySummary.LeaveType?.Name, nextLeaveDaySummary.LeaveType?.Color);
	}

	private TeamReportWorkTimeViolations? GetWorkTimeViolations(DayWorkSummary[] memberSummaries, string displayName)
	{
		var hasViolation = false;
		var violationsCount = 0;
		var workTime = TimeSpanSeconds.Zero;
		var expectedWorkTime = TimeSpanSeconds.Zero;
		var overtime = TimeSpanSeconds.Zero;

		foreach (var summary in memberSummaries)
		{
			// Only completed days of the current period count, so today and later dates neither
			// add time nor count as violations.
			if (summary.Date >= today || summary.Date < currentPeriod.Start)
			{
				continue;
			}

			workTime += summary.WorkTime;
			expectedWorkTime += summary.ExpectedWorkTime;
			overtime += summary.Overtime;

			if (summary.WorkTimeViolation)
			{
				hasViolation = true;
				violationsCount++;
			}
		}

		if (hasViolation == false)
		{
			return null;
		}

		return new TeamReportWorkTimeViolations(displayName, violationsCount, workTime, expectedWorkTime, overtime);
	}

	private TeamReportStartEndViolations? GetStartEndViolations(DayWorkSummary[] memberSummaries, string displayName)
	{
		// A day counts unless its flag is false. Days of the whole current period are counted,
		// today and later included.
		var lateArrivals = memberSummaries.Sum(static summary => summary.ArrivedLate != false ? 1 : 0);
		var earlyLeaves = memberSummaries.Sum(static summary => summary.LeftEarly != false ? 1 : 0);

		if (lateArrivals == 0 && earlyLeaves == 0)
		{
			return null;
		}

		return new TeamReportStartEndViolations(displayName, lateArrivals, earlyLeaves);
	}

	private TeamReportUserOnLeave? GetUserOnLeave(DayWorkSummary[] memberSummaries, int userId, string displayName)
	{
		// Only a user whose summary for today carries a leave type is reported.
		var todayDayWorkSummary = memberSummaries.SingleOrDefault(summary => summary.Date == today);
		if (todayDayWorkSummary?.LeaveType == null)
		{
			return null;
		}

		var leaveType = todayDayWorkSummary.LeaveType.MustNotBeNull("todayDayWorkSummary.LeaveType");
		// Single needs exactly one leave record of this user covering today, and it throws
		// otherwise.
		var leave = leaves.Single(candidate => candidate.From <= today && candidate.To >= today && candidate.UserId == userId);

		// The {date} placeholder of the translated text is replaced with the leave end date in the
		// long date pattern.
		return new TeamReportUserOnLeave(leaveType.Name, $"{displayName} - {translation.Translate("dashboard.returnsOn").Replace("{date}", $"{leave.To:D}")}", leaveType.Color);
	}

	private TeamReportMissingData? GetMissingData(DayWorkSummary[] memberSummaries, string displayName)
	{
		// Only days before today count, as today is still in progress. A day with zero
		// active time or zero duration both count.
		var allPastWorkDays = memberSummaries.Where(summary => summary.Date < today && summary.ShouldBeAtWork).ToArray();
		var missingDays = allPastWorkDays.Count(static summary => summary.ActiveTime == TimeSpanSeconds.Zero || summary.DayDuration == TimeSpanSeconds.Zero);

		if (missingDays == 0)
		{
			return null;
		}

		return new TeamReportMissingData(displayName, missingDays);
	}
}
