/*
 * Mirrors the attendance DayWorkType for the UI, with an optional name.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

public enum DayWorkTypeModel
{
	WorkDay,
	Weekend,
	WorkFreeDay,
	AdditionalWorkDay
}

public record DayWorkTypeInfoViewModel(DayWorkTypeModel Type, string? Name);

public static class DayWorkTypeModelExtensions
{
	/// <summary>
	/// Maps by member name, so both enums must keep matching names; an unmatched name makes
	/// Enum.Parse throw.
	/// </summary>
	public static DayWorkTypeModel ToDayWorkTypeModel(this DayWorkType type) => Enum.Parse<DayWorkTypeModel>(type.ToString());
}
