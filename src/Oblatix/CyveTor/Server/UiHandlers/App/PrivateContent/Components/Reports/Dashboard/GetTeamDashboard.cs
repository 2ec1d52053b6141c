/*
 * Builds a team dashboard for a user-level request. The current period's end is capped at today,
 * then the team report reader is queried with the current and previous intervals, the optional
 * team id and the parsed user ids. Each section of the returned report is projected into a flat
 * response model. When the reader returns no report, the response carries null in every section.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Dashboard;

[UiRequest(UiRequestAccess.User)]
public record GetTeamDashboardRequest(
    DateOnly CurrentPeriodFrom,
    DateOnly CurrentPeriodTo,
    DateOnly PreviousPeriodFrom,
    DateOnly PreviousPeriodTo,
    int? TeamId,
    string[] UserIds
) : Oblatix.CyveTor.Shared.Mediator.IRequest<GetTeamDashboardResponse>;

public record GetTeamDashboardResponse(
    TeamDashboardPeriodicalComparisonModel? PeriodicalComparisonData,
    TeamDashboardStartEndViolationsModel[]? StartEndViolations,
    TeamDashboardWorkTimeViolationsModel[]? WorkTimeViolations,
    TeamDashboardOnLeaveModel[]? UsersOnLeave,
    TeamDashboardMissingDataModel[]? UsersMissingData,
    TeamDashboardTopCategoryModel[]? Top3Categories,
    TeamDashboardUpcomingLeavesModel[]? UpcomingLeaves
)
{
    /// <summary>
    /// Every section is null; the handler returns this when the reader finds no report.
    /// </summary>
    public static GetTeamDashboardResponse Empty() => new(null, null, null, null, null, null, null);
}

public class GetTeamDashboardRequestHandler(
    TeamReportReader teamReportReader,
    IClientContextAccessor clientContextAccessor
) : Oblatix.CyveTor.Shared.Mediator.IRequestHandler<GetTeamDashboardRequest, GetTeamDashboardResponse>
{
    public async Task<GetTeamDashboardResponse> Handle(GetTeamDashboardRequest request, CancellationToken cancellationToken)
    {
        // Today comes from the client context's time and is used both as the cap for the current
        // period and as the reader's reference date.
        var today = clientContextAccessor.Context.Time.ToDateOnly();
        
        // The end is capped only when the period straddles today. For example, from the 1st to the
        // 31st with today on the 15th becomes the 1st to the 15th. A period starting on or after
        // today keeps its end, because the comparison is strict.
        var currentPeriodTo = request.CurrentPeriodTo > today 
            && request.CurrentPeriodFrom < today
            ? today 
            : request.CurrentPeriodTo;
        
        var report = await teamReportReader.GetTeamReport(
            today,
            new Interval<DateOnly>(request.CurrentPeriodFrom, currentPeriodTo),
            new Interval<DateOnly>(request.PreviousPeriodFrom, request.PreviousPeriodTo),
            request.TeamId,
            request.UserIds.Select(int.Parse).ToArray(),
            cancellationToken).ConfigureAwait(false);

        if (report == null)
            return GetTeamDashboardResponse.Empty();

        var periodicalComparison = report.GetComparison();

        var currentPeriodModel = TeamDashboardPeriodicalComparisonPeriodModel.Create(periodicalComparison.CurrentPeriod);
        var previousPeriodModel = TeamDashboardPeriodicalComparisonPeriodModel.Create(periodicalComparison.PreviousPeriod);
        
        var periodicalComparisonModel = new TeamDashboardPeriodicalComparisonModel(currentPeriodModel, previousPeriodModel);

        var teamReportSummary = report.GetTeamReportSummary();
        
        var startEndViolations = teamReportSummary.StartEndViolations.Select(TeamDashboardStartEndViolationsModel.Create).ToArray();
        var workTimeViolations = teamReportSummary.WorkTimeViolations.Select(TeamDashboardWorkTimeViolationsModel.Create).ToArray();
        var usersOnLeave = teamReportSummary.UsersOnLeave.Select(TeamDashboardOnLeaveModel.Create).ToArray();
        var usersMissingData = teamReportSummary.MissingData.Select(TeamDashboardMissingDataModel.Create).ToArray();
        var upcomingLeaves = teamReportSummary.UpcomingLeaves.Select(TeamDashboardUpcomingLeavesModel.Create).ToArray();
        
        // Top categories may be null, and they then stay null in the response. The summary lists
        // above are always projected into arrays.
        var top3Categories = report.GetTop3Categories() is { } top3
            ? top3.Select(TeamDashboardTopCategoryModel.Create).ToArray() 
            : null;
        
        return new GetTeamDashboardResponse(
            periodicalComparisonModel,
            startEndViolations,
            workTimeViolations,
            usersOnLeave,
            usersMissingData,
            top3Categories,
            upcomingLeaves
        );
    }
}

/// <summary>
/// Copies the display name and the day count unchanged from the report's missing-data entry.
/// </summary>
public record TeamDashboardMissingDataModel(string DisplayName, int Days)
{
    public static TeamDashboardMissingDataModel Create(TeamReportMissingData missingData) =>
        new TeamDashboardMissingDataModel(missingData.DisplayName, missingData.Days);
}

/// <summary>
/// Copies the leave name and description unchanged. No user identity is carried into this model.
/// </summary>
public record TeamDashboardOnLeaveModel(string LeaveName, string Description)
{
    public static TeamDashboardOnLeaveModel Create(TeamReportUserOnLeave onLeave) =>
        new TeamDashboardOnLeaveModel(onLeave.LeaveName, onLeave.Description);
}
