using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Shared.AppSettings
{
	/// <summary>
	/// The settings that the reports read.
	/// </summary>
	public static class ReportSettingsExtensions
	{
		public static DayOfWeek GetGeneralFirstDayOfWeek([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("General.FirstDayOfWeek", DayOfWeek.Monday);
		}

		/// <summary>
		/// Where the hours of a day chart begin.
		/// </summary>
		public static TimeSpan GetGeneralDayStartShift([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("General.DayStartShift", TimeSpan.Zero);
		}

		public static DisplayHourFormat GetDisplayHourFormat([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("Display.HourFormat", DisplayHourFormat.H24);
		}

		[NotNull]
		public static string GetDisplayDecimalSeparator([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("Display.DecimalSeparator", ".");
		}

		public static TimeSpanFormat GetDisplayStatisticsTimeSpanFormat([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("Display.StatisticsTimeSpanFormat", TimeSpanFormat.HoursMinutes);
		}

		[NotNull]
		public static WorkTimeSettings GetWorkTime([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("WorkTime", new WorkTimeSettings());
		}

		/// <summary>
		/// The users' own work times, each in place of the global one.
		/// </summary>
		[NotNull]
		public static CustomWorkTimeSettings[] GetWorkTimeCustomWorkTime([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("WorkTime.CustomWorkTime", Array.Empty<CustomWorkTimeSettings>());
		}

		/// <summary>
		/// The categories ("Categories"), their names translated where they have a key.
		/// </summary>
		[NotNull]
		public static ReportCategory[] GetReportCategories([NotNull] this IGlobalAppSettingsSnapshot snapshot, [NotNull] ITranslation translation)
		{
			return snapshot.Get("Categories", Array.Empty<ReportCategory>())
				.Select(c => c.NameTranslationKey == null ? c : c with { Name = translation.Translate(c.NameTranslationKey) })
				.ToArray();
		}

		/// <summary>
		/// The applications' productivity ("Productivity.Applications": application name to type);
		/// other applications are neutral.
		/// </summary>
		[NotNull]
		public static Dictionary<string, ProductivityType> GetProductivityApplications([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("Productivity.Applications", new Dictionary<string, ProductivityType>());
		}
	

		/// <summary>
		/// The user's own work time, else the global one.
		/// </summary>
		[NotNull]
		public static WorkTimeSettings GetUserWorkTime([NotNull] this IGlobalAppSettingsSnapshot snapshot, int userId)
		{
			return snapshot.GetWorkTimeCustomWorkTime().FirstOrDefault(w => w.UserId == userId) ?? snapshot.GetWorkTime();
		}
	}

	/// <summary>
	/// The expected work: hours a work day (none when null), start and end time, the week's work
	/// days; and the dates that are free of work or, though free by the week, work days.
	/// </summary>
	public class WorkTimeSettings
	{
		public decimal? ExpectedHoursPerDay { get; set; }
		public TimeOnly? StartTime { get; set; }
		public TimeOnly? EndTime { get; set; }
		public DayOfWeek[] WeekDays { get; set; } = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];
		public WorkDayEntry[] WorkFreeDays { get; set; } = [];
		public WorkDayEntry[] AdditionalWorkDays { get; set; } = [];
	}

	/// <summary>
	/// A user's work time; its work-free and additional work days are the global ones.
	/// </summary>
	public class CustomWorkTimeSettings : WorkTimeSettings
	{
		public int UserId { get; set; }
	}

	public record WorkDayEntry(DateOnly Date, string Name);
}
