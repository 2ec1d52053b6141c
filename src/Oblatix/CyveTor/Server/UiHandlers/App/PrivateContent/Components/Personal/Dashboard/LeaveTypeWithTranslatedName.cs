/*
 * Copies a leave type's name, translation key and colour into a response record, and maps a
 * missing leave type to null rather than failing.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record LeaveTypeWithTranslatedName(string Name, string NameTranslationKey, string Color)
{
    public static LeaveTypeWithTranslatedName? Create(LeaveType? leaveType)
    {
        return leaveType == null ? null : new LeaveTypeWithTranslatedName(leaveType.Name, leaveType.NameTranslationKey, leaveType.Color);
    }
}
