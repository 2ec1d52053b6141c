/*
 * Builds the sections of a personal dashboard from per-day work summaries, per-hour category and
 * productivity times and per-day workplace summaries, all passed into the constructor. Each public
 * Get method reads these arrays and the settings and returns one result object without changing
 * any field, so the methods can be called in any order. The current and previous ranges drive the
 * comparison sections, while today marks which days count as past for overtime, violations and
 * history status. Several methods look days up by date with Single or a dictionary, so they need
 * exactly one summary per date for today and for every day in the three-month window.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

/// <summary>
/// Holds read-only report inputs; the arrays are stored as the references the caller passed, with
/// no copying or validation.
/// </summary>
public class PersonalReport
{
    /// <summary>
    /// Separates past days from today and later: overtime sums and violation counts use only dates
    /// strictly before it.
    /// </summary>
    private readonly DateOnly _today;
    private readonly Interval<DateOnly> _currentRange;
    private readonly Interval<DateOnly> _previousRange;
    /// <summary>
    /// Rows are filtered to a date range and handed to CategoriesDonutChartModel, together with the
    /// categories and their order.
    /// </summary>
    private readonly UserHourGroupTime<int>[] _categoryTimes;
    private readonly IReadOnlyList<CategoryModel> _categories;
    private readonly int[] _categoryOrder;
    private readonly UserHourGroupTime<ProductivityType>[] _productivityTimes;
    /// <summary>
    /// Used to find the display name of the Productive type, which picks the matching series in the
    /// hourly productivity chart.
    /// </summary>
    private readonly ProductivityTypeName[] _productivityTypeNames;
    private readonly DayWorkplaceSummary[] _dayWorkplaceSummaries;
    /// <summary>
    /// Supplies the first day of the week, the day start shift, the display formats and whether an
    /// expected work time is configured.
    /// </summary>
    private readonly PersonalReportSettings _workSettings;
    private readonly DayWorkSummary[] _dayWorkSummaries;
    private readonly ITranslation _translation;

    public PersonalReport(
        DateOnly today,
        Interval<DateOnly> currentRange,
        Interval<DateOnly> previousRange,
        DayWorkSummary[] dayWorkSummaries,
        ITranslation translation,
        UserHourGroupTime<int>[] categoryTimes,
        IReadOnlyList<CategoryModel> categories,
        int[] categoryOrder,
        UserHourGroupTime<ProductivityType>[] productivityTimes,
        ProductivityTypeName[] productivityTypeNames,
        DayWorkplaceSummary[] dayWorkplaceSummaries,
        PersonalReportSettings workSettings)
    {
        _today = today;
        _currentRange = currentRange;
        _previousRange = previousRange;
        _dayWorkSummaries = dayWorkSummaries;
        _translation = translation;
        _categoryTimes = categoryTimes;
        _categories = categories;
        _categoryOrder = categoryOrder;
        _productivityTimes = productivityTimes;
        _productivityTypeNames = productivityTypeNames;
        _dayWorkplaceSummaries = dayWorkplaceSummaries;
        _workSettings = workSettings;
    }

    /// <summary>
    /// Delegates entirely to PersonalReportHelper, using the same day summaries and today's date as
    /// the other sections.
    /// </summary>
    public PersonalReportLeave GetUpcomingUserLeave()
    {
        return PersonalReportHelper.GetUpcomingUserLeave(_dayWorkSummaries, _today, _translation);
    }

    /// <summary>
    /// Runs the same calculation over both ranges so the two sides can be compared directly.
    /// </summary>
    public PersonalReportComparison GetComparisonData()
    {
        var currentRange = GetComparisonDataForRange(_currentRange);
        var previousRange = GetComparisonDataForRange(_previousRange);

        return new PersonalReportComparison(currentRange, previousRange);
    }

    /// <summary>
    /// Lists dates rather than counts; a day that was both late and early appears in both lists.
    /// </summary>
    public PersonalReportStartEndViolations GetStartEndViolations()
    {
        var start = new List<DateOnly>();
        var end = new List<DateOnly>();

        // Both ends of the current range are inclusive.
        foreach (var day in _dayWorkSummaries.Where(a => a.Date >= _currentRange.Start && a.Date <= _currentRange.End))
        {
            if (day.ArrivedLate)
                start.Add(day.Date);
            if (day.LeftEarly)
                end.Add(day.Date);
        }

        return new PersonalReportStartEndViolations(start,  end);
    }

    /// <summary>
    /// The balance is negative when the user worked less than expected, for example 30h worked
    /// against 40h expected gives minus 10h.
    /// </summary>
    public PersonalReportWorkTimeViolations GetWorkTimeViolations()
    {
        var actualWorkTime = TimeSpanSeconds.Zero;
        var expectedWorkTime = TimeSpanSeconds.Zero;

        foreach (var day in _dayWorkSummaries.Where(a => a.Date >= _currentRange.Start && a.Date <= _currentRange.End))
        {
            actualWorkTime = actualWorkTime.Add(day.WorkTime);
            expectedWorkTime = expectedWorkTime.Add(day.ExpectedWorkTime);
        }

        return new PersonalReportWorkTimeViolations(actualWorkTime, expectedWorkTime, actualWorkTime - expectedWorkTime);
    }

    /// <summary>
    /// Returns null only when neither range produced a chart model; if only one did, the other side
    /// is passed on as null.
    /// </summary>
    public PersonalReportCategoriesComparison GetCategoriesComparison()
    {
        var current = GetTopCategoriesForRange(_currentRange);
        var previous = GetTopCategoriesForRange(_previousRange);

        if (current == null && previous == null)
            return null;

        return new PersonalReportCategoriesComparison(current, previous);
    }

    /// <summary>
    /// Covers three whole calendar months, including days after today in the current month.
    /// </summary>
    public PersonalReportUntaggedTime GetUntaggedTimeForLast3Months()
    {
        var interval = GetLast3MonthsInterval();
        // ToDictionary throws on duplicate dates, and the indexer below throws if any date in the
        // window has no summary.
        var daySummaryByDate = _dayWorkSummaries.ToDictionary(a => a.Date);
        var days = interval.Start
            .Through(interval.End)
            .Select(a => daySummaryByDate[a])
            .Select(ToUntaggedTimeDay)
            .ToArray();

        PersonalReportUntaggedTimeDay ToUntaggedTimeDay(DayWorkSummary day)
        {
            var dayInfo = DayWorkTypeInfoModel.CreateFromSingleDay(day.WorkFreeDay, day.AdditionalWorkDay, day.IsWeekend);

            return new PersonalReportUntaggedTimeDay(
                day.Date,
                day.ComputerUsageDayDuration,
                day.UntaggedTime,
                new DayWorkTypeInfoViewModel(dayInfo.Type.ToDayWorkTypeModel(), dayInfo.Name));
        }

        return new PersonalReportUntaggedTime(days, interval.Start, interval.End);
    }

    /// <summary>
    /// Produces day entries plus weekly and monthly totals over the same three-month window as the
    /// untagged-time report.
    /// </summary>
    public PersonalReportWorkHistory GetWorkHistoryForTheLast3Months()
    {
        var interval = GetLast3MonthsInterval();
        var daySummaryByDate = _dayWorkSummaries.ToDictionary(a => a.Date);

        var from = interval.Start;
        var to = interval.End.MonthEnd(); /* Let the last month always be fully accounted. */
        
        var days = interval.Start
            .Through(interval.End)
            .Select(a => daySummaryByDate[a])
            .Select(a => ToWorkHistoryDay(a, _workSettings.FirstActiveDate, _today))
            .ToArray();
        
        // Weeks are keyed by their start and end, clamped to the window, so a week that began
        // before the window starts at the window's first day; for example, with Monday as the
        // first day of the week and a window starting on a Wednesday, the first group runs from
        // that Wednesday to Sunday.
        var weeks = GetPeriodModels(days, PersonalReportWorkHistoryPeriodEnum.Week, a =>
        {
            var periodFrom = a.Date.WeekStart(_workSettings.FirstDayOfWeek).Max(from);
            var periodTo = a.Date.WeekEnd(_workSettings.FirstDayOfWeek).Min(to);

            return (periodFrom, periodTo);
        });

        // Months need no clamping because the window starts on a month start and ends on a month
        // end.
        var months = GetPeriodModels(days, PersonalReportWorkHistoryPeriodEnum.Month, a => (a.Date.MonthStart(), a.Date.MonthEnd()));

        return new PersonalReportWorkHistory(from, to, days, weeks, months);
    }
    
    /// <summary>
    /// Single throws unless exactly one summary has today's date.
    /// </summary>
    public DayWorkSummary GetTodayDaySummary()
    {
        return _dayWorkSummaries.Single(a => a.Date == _today);
    }

    /// <summary>
    /// Returns null when there are no productivity rows at all; otherwise each percentage is the
    /// SumProductivityTimes result times 100 over total seconds, for example 5400 of 7200 seconds
    /// gives 75.
    /// </summary>
    public PersonalReportTodayProductivity GetTodayProductivity()
    {
        if (_productivityTimes.Length == 0)
            return null;

        // The previous work day is the latest earlier date on which the user should have been at
        // work, taken from the day summaries even when it has no productivity rows.
        var previousWorkDay = _dayWorkSummaries
            .OrderByDescending(a => a.Date)
            .FirstOrDefault(a => a.Date < _today && a.ShouldBeAtWork)?.Date;

        var today = _productivityTimes
            .Where(a => a.Date == _today)
            .ToArray();

        // Total times are summed as whole seconds; a zero total yields 0 instead of dividing by
        // zero.
        var sumTodaySeconds = today.Sum(a => (int)a.TotalTime);
        var todayProductivity = sumTodaySeconds == 0
            ? 0
            : Convert.ToInt32(today.SumProductivityTimes(static (a, _) => a) * 100m / sumTodaySeconds);

        // When there is no earlier work day, or it has no tracked time, the previous work day's
        // figure is reported as 0.
        if (previousWorkDay == null)
            return new PersonalReportTodayProductivity(todayProductivity, 0);

        // Compares against the nullable date; the null case has already returned above.
        var previousWorkDayTimes = _productivityTimes
            .Where(a => a.Date ==  previousWorkDay)
            .ToArray();

        var sumPreviousWorkDaySeconds = previousWorkDayTimes.Sum(a => (int)a.TotalTime);
        if (sumPreviousWorkDaySeconds == 0)
            return new PersonalReportTodayProductivity(todayProductivity, 0);

        var previousWorkDayProductivity = Convert.ToInt32(previousWorkDayTimes.SumProductivityTimes(static (a, _) => a) * 100m / sumPreviousWorkDaySeconds);

        return new PersonalReportTodayProductivity(todayProductivity, previousWorkDayProductivity);
    }

    /// <summary>
    /// Both sums exclude today, so its unfinished overtime is left out; on the first day of a month
    /// the month sum has no days and is zero.
    /// </summary>
    public PersonalReportWeekMonthOvertimeBalance GetWeekMonthOvertimeBalance()
    {
        var week = _dayWorkSummaries
            .Where(a => a.Date >= _today.WeekStart(_workSettings.FirstDayOfWeek) && a.Date < _today)
            .Sum(a => a.Overtime);

        var month = _dayWorkSummaries
            .Where(a => a.Date >= _today.MonthStart() && a.Date < _today)
            .Sum(a => a.Overtime);

        return new PersonalReportWeekMonthOvertimeBalance(week, month);
    }

    /// <summary>
    /// Returns (null, null) when the range has no tracked seconds; otherwise the productivity
    /// percentage and a translated "most productive between" text.
    /// </summary>
    private (string MostProductive, int? Value) GetProductivity(Interval<DateOnly> range)
    {
        var current = _productivityTimes
            .Where(a => a.Date >= range.Start && a.Date <= range.End)
            .ToArray();

        var allProductivitySeconds = current.Sum(a => (int)a.TotalTime);
        if (allProductivitySeconds == 0)
            return default;

        var productivity = Convert.ToInt32(current.SumProductivityTimes((a, _) => a) * 100m / allProductivitySeconds);
        var productiveProductivityTypeName = _productivityTypeNames.FirstOrDefault(a => a.ProductivityType == ProductivityType.Productive)?.Name ?? string.Empty;
        // The hourly model is built with the day start shift, so its hour indexes are shifted and
        // are mapped back to clock hours below.
        var productivityByHour = ProductivityByHourModel.Create(_productivityTypeNames, current, _workSettings.DayStartShift);
        
        // Single throws unless exactly one chart series carries the Productive name. Because
        // OrderByDescending is stable, a tie between hours resolves to the earliest one.
        var mostProductiveHour = productivityByHour
            .ChartData
            .Single(a => a.Name == productiveProductivityTypeName)
            .TotalHours
            .Select((value, hour) => new { Hour = hour, Value = value })
            .OrderByDescending(a => a.Value)
            .First()
            .Hour;

        // Subtracts the shift from the display hour; for example, display hour 15 with a zero
        // shift gives 15:00.
        var mostProductiveTime = new TimeOnlyHours(productivityByHour.DisplayHours[mostProductiveHour] - _workSettings.DayStartShift.Hours);

        // For 24-hour display this yields text such as "15:00"; otherwise "htt" yields text such
        // as "3PM".
        var hourFormat = _workSettings.DisplayHourFormat == DisplayHourFormat.H24 ? "HH:mm" : "htt";
        var from = ((TimeOnly)mostProductiveTime).ToString(hourFormat);
        var to = ((TimeOnly)mostProductiveTime.AddHours(1)).ToString(hourFormat);
        
        var mostProductive = _translation.Translate("myDashboard.mostProductiveBetween")
            .Replace("{from}", from)
            .Replace("{to}", to);

        return (mostProductive, productivity);
    }
    
    /// <summary>
    /// Collects every comparison figure for one range: overtime, productivity, active-time share,
    /// office and remote shares, late and early counts, violation days and status counts.
    /// </summary>
    private PersonalReportComparisonRange GetComparisonDataForRange(Interval<DateOnly> range)
    {
        var rangeDaySummaries = _dayWorkSummaries
            .Where(c => c.Date >= range.Start && c.Date <= range.End)
            .ToArray();
        
        var (mostProductiveTime, productivity) = GetProductivity(range);

        var totalDayDurationHours = rangeDaySummaries.Sum(a => (decimal)a.DayDuration.TotalHours);

        // Active time as a share of day duration, for example 6 active hours out of 8 gives 75.
        var activeTimePercent = totalDayDurationHours == decimal.Zero
            ? 0
            : Convert.ToInt32((decimal)rangeDaySummaries.Sum(a => a.ActiveTime).TotalHours * 100 / totalDayDurationHours);

        var workplacesForSpan = _dayWorkplaceSummaries.Where(a => a.Date >= range.Start && a.Date <= range.End).ToArray();
        var officeTime = workplacesForSpan.Sum(a => a.Office?.ActiveTime);
        var remoteTime = workplacesForSpan.Sum(a => a.Remote?.ActiveTime);

        var workedTime = officeTime + remoteTime;

        // Workplace shares are null when no office or remote time was recorded; otherwise each
        // share is rounded on its own, for example 3h office and 1h remote gives 75 and 25.
        PersonalReportWorkplace workplaces = workedTime == TimeSpanSeconds.Zero
            ? null
            : new PersonalReportWorkplace(
                Convert.ToInt32(officeTime * 100m / (int)workedTime),
                Convert.ToInt32(remoteTime * 100m / (int)workedTime));

        var presence = 0;
        var leave = 0;
        var noStatus = 0;
        
        var arrivedLate = 0;
        var leftEarly = 0;

        var overtimeBalance = TimeSpanSeconds.Zero;
        var workTimeViolationDayCount = 0;
        
        // Presence and no-status are mutually exclusive for days the user should work, while leave
        // is counted separately, so a leave day can also count as presence or no-status.
        foreach (var day in rangeDaySummaries)
        {
            if (day.ArrivedLate)
                arrivedLate++;
            if (day.LeftEarly)
                leftEarly++;

            if (day.ShouldBeAtWork && day.ActiveTime > TimeSpanSeconds.Zero)
                presence++;
            if (day.LeaveType != null)
                leave++;
            if (day.ShouldBeAtWork && day.ActiveTime == TimeSpanSeconds.Zero)
                noStatus++;
            
            // Late and early counts include today and later days in the range, but violation days
            // and the overtime balance only count days already over.
            if (day.Date < _today)
            {
                if (day.WorkTimeViolation)
                    workTimeViolationDayCount++;
                
                overtimeBalance = overtimeBalance.Add(day.Overtime);
            }
        }

        var startEndViolations = new PersonalReportComparisonStartEndViolations(arrivedLate, leftEarly);
        var workStatus = new PersonalReportWorkStatusSingle(presence, leave, noStatus);
        
        return new PersonalReportComparisonRange(
            overtimeBalance,
            productivity,
            mostProductiveTime,
            activeTimePercent,
            workplaces,
            startEndViolations,
            workTimeViolationDayCount,
            workStatus);
    }
    
    /// <summary>
    /// Keeps at most three categories with a positive share, largest first; returns null when the
    /// chart model is null.
    /// </summary>
    private PersonalReportCategoriesComparisonCategory[] GetTopCategoriesForRange(Interval<DateOnly> interval)
    {
        var current = _categoryTimes.Where(c => c.Date >= interval.Start && c.Date <= interval.End).ToArray();
        var model = CategoriesDonutChartModel.Create(current, _categories, _categoryOrder, _translation, _workSettings.DecimalSeparator, _workSettings.TimeSpanFormat);
        
        var topCategories = model?.Values
            .Where(a => a.Percent > decimal.Zero)
            .OrderByDescending(a => a.Percent)
            .Take(3);

        // Percent values are rounded to whole numbers for display.
        return topCategories?.Select(a => new PersonalReportCategoriesComparisonCategory(a.Name, a.Color, Convert.ToInt32(a.Percent))).ToArray();
    }

    /// <summary>
    /// GroupBy keeps the order in which keys first appear, so the periods come out in date order
    /// because the days are in date order.
    /// </summary>
    private PersonalReportWorkHistoryPeriod[] GetPeriodModels(
        PersonalReportWorkHistoryDay[] days,
        PersonalReportWorkHistoryPeriodEnum period,
        Func<PersonalReportWorkHistoryDay, (DateOnly From, DateOnly To)> keySelector)
    {
        return days
            .GroupBy(keySelector)
            .Select(a => CreateWorkHistoryPeriod(_today, period, _workSettings.ExpectedWorkTime.HasValue, a.Key.From, a.Key.To, a))
            .ToArray();
    }
    
    /// <summary>
    /// Sums the work, expected and overtime values of the days in one week or month.
    /// </summary>
    private PersonalReportWorkHistoryPeriod CreateWorkHistoryPeriod(
        DateOnly today,
        PersonalReportWorkHistoryPeriodEnum period,
        bool expectWorkTime,
        DateOnly from,
        DateOnly to,
        IEnumerable<PersonalReportWorkHistoryDay> days)
    {
        var workTime = TimeSpanSeconds.Zero;
        var expectedWorkTime = TimeSpanSeconds.Zero;
        var overtime = TimeSpanSeconds.Zero;

        foreach (var day in days)
        {
            workTime += day.WorkTime;
            expectedWorkTime += day.ExpectedWorkTime;
            overtime += day.Overtime;
        }

        // Periods that start after today get no verdict; when no expected work time is configured
        // every past or current period counts as achieved. A period containing today is judged on
        // its partial totals.
        var goalAchieved = today < from
            ? default(bool?)
            : !expectWorkTime || workTime >= expectedWorkTime;
        
        return new PersonalReportWorkHistoryPeriod(
            period,
            from,
            to,
            workTime,
            expectedWorkTime,
            overtime,
            goalAchieved);
    }

    /// <summary>
    /// Marks a day as before the first active date only when that date is set.
    /// </summary>
    private PersonalReportWorkHistoryDay ToWorkHistoryDay(DayWorkSummary day, DateOnly? firstActiveDate, DateOnly today)
    {
        var dayInfo = DayWorkTypeInfoModel.CreateFromSingleDay(day.WorkFreeDay, day.AdditionalWorkDay, day.IsWeekend);

        return new PersonalReportWorkHistoryDay(
            day.Date,
            new DayWorkTypeInfoViewModel(dayInfo.Type.ToDayWorkTypeModel(), dayInfo.Name),
            day.WorkTime,
            day.ExpectedWorkTime,
            day.Overtime,
            firstActiveDate != null && day.Date < firstActiveDate,
            LeaveTypeWithTranslatedName.Create(day.LeaveType),
            ToWorkHistoryType(day, today));
    }

    /// <summary>
    /// Leave wins over every other status, even on future days; future days without leave are
    /// NoStatus. Weekends and work-free days without an additional work day count as achieved once
    /// any work was logged. A required work day with no work is Unknown, and otherwise the sign of
    /// the overtime decides. All other days fall through to NoStatus.
    /// </summary>
    private PersonalReportWorkHistoryType ToWorkHistoryType(DayWorkSummary day, DateOnly today)
    {
        /* The order is important. */
        if (day.LeaveType != null)
            return PersonalReportWorkHistoryType.Leave;
        if (day.Date > today)
            return PersonalReportWorkHistoryType.NoStatus;
        if (!day.IsAfterFirstActivityTime)
            return PersonalReportWorkHistoryType.NotInsideFirstActiveTime;

        if (day.AdditionalWorkDay == null)
        {
            var isSpecialWorkDay = day.IsWeekend || day.IsWorkFreeDay;

            if (isSpecialWorkDay)
            {
                var workTimeAchieved = day.WorkTime > TimeSpanSeconds.Zero;

                return workTimeAchieved
                    ? PersonalReportWorkHistoryType.ExpectedWorktimeAchieved
                    : PersonalReportWorkHistoryType.NoStatus;
            }
        }

        if (day.ShouldBeAtWork)
        {
            if (day.WorkTime == TimeSpanSeconds.Zero)
                return PersonalReportWorkHistoryType.Unknown;

            // Zero overtime counts as achieved, so meeting the expected time exactly is enough.
            if (day.Overtime >= TimeSpanSeconds.Zero)
                return PersonalReportWorkHistoryType.ExpectedWorktimeAchieved;

            if (day.Overtime < TimeSpanSeconds.Zero)
                return PersonalReportWorkHistoryType.ExpectedWorktimeNotAchieved;
        }

        return PersonalReportWorkHistoryType.NoStatus;
    }
    
    /// <summary>
    /// Starts at the first day of the month two months before today's month and ends on the last
    /// day of today's month; for example, a date in May gives March 1 through May 31. Going through
    /// month end before subtracting months and then taking the month start always lands on the 1st.
    /// </summary>
    private Interval<DateOnly> GetLast3MonthsInterval()
    {
        return Interval.Create(
            _today.MonthEnd().AddMonths(-2).MonthStart(),
            _today.MonthEnd());
    }
}
