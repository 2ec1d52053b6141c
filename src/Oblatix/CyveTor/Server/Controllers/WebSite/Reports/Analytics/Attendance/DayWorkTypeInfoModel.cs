using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance
{
	public enum DayWorkType
	{
		WorkDay,
		Weekend,
		WorkFreeDay,
		AdditionalWorkDay
	}

	/// <summary>
	/// The kind of a day, with the name of its work-free or additional work day.
	/// </summary>
	public record DayWorkTypeInfoModel(DayWorkType Type, string Name)
	{
		/// <summary>
		/// An additional work day wins over a work-free day, which wins over the weekend.
		/// </summary>
		[NotNull]
		public static DayWorkTypeInfoModel CreateFromSingleDay([CanBeNull] WorkDayEntry workFreeDay, [CanBeNull] WorkDayEntry additionalWorkDay, bool isWeekend)
		{
			if (additionalWorkDay != null)
			{
				return new DayWorkTypeInfoModel(DayWorkType.AdditionalWorkDay, additionalWorkDay.Name);
			}
			if (workFreeDay != null)
			{
				return new DayWorkTypeInfoModel(DayWorkType.WorkFreeDay, workFreeDay.Name);
			}
			return new DayWorkTypeInfoModel(isWeekend ? DayWorkType.Weekend : DayWorkType.WorkDay, null);
		}
	}
}
