/*
 * Response carrying the four personal dashboard sections. Each section is nullable so that the
 * Empty instance can stand for a missing report.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record GetPersonalDashboardResponse(PersonalDashboardTodayModel? TodayData,
    PersonalDashboardMonthlyComparisonModel? MonthlyComparisonData,
    PersonalDashboardUntaggedTimeModel? UntaggedTimeData,
    PersonalDashboardWorkHistoryModel? WorkHistoryData)
{
    public static GetPersonalDashboardResponse Empty = new(null, null, null, null);
}
