/*
 * Groups four dashboard sub-models into one record and provides a helper that builds a date
 * interval from a given date.
 */
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardTodayModel(
    PersonalDashboardTodayWorkTimeModel WorkTime,
    PersonalDashboardTodayProductivityModel Productivity,
    PersonalDashboardTodayOvertimeBalanceModel OvertimeBalance,
    PersonalDashboardTodayLeaveModel Leave)
{
    public static Interval<DateOnly> GetDataDateInterval(DateOnly date, DayOfWeek firstDayOfWeek)
    {
        // The end is seven days after date, so for the 20th it is the 27th; the start comes from
        // the MonthStart extension.
        return new(date.MonthStart(), date.AddDays(7));
    }
}
