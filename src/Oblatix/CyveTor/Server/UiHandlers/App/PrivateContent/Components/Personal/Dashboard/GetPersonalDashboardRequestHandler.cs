/*
 * Builds the current user's personal dashboard for a requested date. It reads the user's report
 * settings, combines the date ranges of the four dashboard sections, and loads one personal report
 * that covers them all. Each section model is then built from that report. When there is no
 * report, the empty response is returned instead.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public class GetPersonalDashboardRequestHandler : IRequestHandler<GetPersonalDashboardRequest, GetPersonalDashboardResponse>
{
    private readonly IUserAccessor _userAccessor;

    private readonly PersonalReportSettingsReader _settingsReader;

    private readonly PersonalReportReader _personalReportReader;

    public GetPersonalDashboardRequestHandler(IUserAccessor userAccessor,
        PersonalReportSettingsReader settingsReader,
        PersonalReportReader personalReportReader)
    {
        _userAccessor = userAccessor;
        _settingsReader = settingsReader;
        _personalReportReader = personalReportReader;
    }

    public async Task<GetPersonalDashboardResponse> Handle(GetPersonalDashboardRequest request, CancellationToken cancellationToken)
    {
        // The settings supply the first day of the week, which the today section needs to work out
        // its range.
        var settings = await _settingsReader.GetAsync(_userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
        var monthlyComparisonInterval = PersonalDashboardMonthlyComparisonModel.GetDataDateInterval(request.Date);
        // Each section states the range it needs. The four ranges are reduced with GetSpan to one
        // interval, so the report reader loads everything in a single call.
        var dataDateInterval = new[]
        {
            PersonalDashboardTodayModel.GetDataDateInterval(request.Date, settings.FirstDayOfWeek),
            monthlyComparisonInterval,
            PersonalDashboardUntaggedTimeModel.GetDataDateInterval(request.Date),
            PersonalDashboardWorkHistoryModel.GetDataDateInterval(request.Date)
        }.GetSpan();

        // The reader also gets the current month to date and the whole previous month. For a
        // request on the 17th, these are the 1st to the 17th and all of the prior month.
        var report = await _personalReportReader.GetAsync(
                _userAccessor.User.UserId,
                request.Date,
                new Interval<DateOnly>(request.Date.MonthStart(), request.Date),
                new Interval<DateOnly>(request.Date.AddMonths(-1).MonthStart(), request.Date.AddMonths(-1).MonthEnd()),
                dataDateInterval,
                cancellationToken)
            .ConfigureAwait(false);
        
        // With no report, no section can be filled, so every part of the response is null.
        if (report == null)
            return GetPersonalDashboardResponse.Empty;
        
        var upcomingUserLeave = report.GetUpcomingUserLeave();
        var todayDaySummary = report.GetTodayDaySummary();
        var todayProductivity = report.GetTodayProductivity();
        var weekMonthOvertimeBalance = report.GetWeekMonthOvertimeBalance();

        // Work time and overtime balance are always built. Productivity and upcoming leave become
        // null when the report has no data for them.
        var todayModel = new PersonalDashboardTodayModel(
            PersonalDashboardTodayWorkTimeModel.Create(todayDaySummary),
            todayProductivity == null
                ? null
                : new PersonalDashboardTodayProductivityModel(todayProductivity.ProductivityPctToday, todayProductivity.ProductivityPctPreviousWorkDay),
            new PersonalDashboardTodayOvertimeBalanceModel(
                weekMonthOvertimeBalance.WeeklyOvertimeBalance,
                weekMonthOvertimeBalance.MonthlyOvertimeBalance),
            upcomingUserLeave == null
                ? null
                : new PersonalDashboardTodayLeaveModel(upcomingUserLeave.Name, upcomingUserLeave.Description));

        var comparisonData = report.GetComparisonData();
        // The null-conditional access leaves a month's top categories null when the report has no
        // categories comparison.
        var monthlyComparisonModel = new PersonalDashboardMonthlyComparisonModel(
            PersonalDashboardMonthlyComparisonMonthModel.Create(comparisonData.CurrentComparisonRange, report.GetCategoriesComparison()?.CurrentDayTopCategories),
            PersonalDashboardMonthlyComparisonMonthModel.Create(comparisonData.PreviousComparisonRange, report.GetCategoriesComparison()?.PreviousDayTopCategories));

        var untaggedTimeData = PersonalDashboardUntaggedTimeModel.Create(report.GetUntaggedTimeForLast3Months());
        var workHistoryData = PersonalDashboardWorkHistoryModel.Create(report.GetWorkHistoryForTheLast3Months());

        return new GetPersonalDashboardResponse(
            todayModel,
            monthlyComparisonModel,
            untaggedTimeData,
            workHistoryData);
    }
}
