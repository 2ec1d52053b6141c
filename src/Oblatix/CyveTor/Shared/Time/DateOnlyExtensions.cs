/*
 * Date helpers for month and week bounds, the earlier or later of two dates, and inclusive ranges
 * of days.
 */
namespace Oblatix.CyveTor.Shared.Time
{
	public static class DateOnlyExtensions
	{
		public static DateOnly MonthStart(this DateOnly date) => new(date.Year, date.Month, 1);

		public static DateOnly MonthEnd(this DateOnly date) => date.MonthStart().AddMonths(1).AddDays(-1);

		/// <summary>
		/// Steps back to the first day of the week; the +7 keeps the remainder non-negative, e.g. a
		/// Sunday with Monday first gives (0-1+7)%7 = 6 days back.
		/// </summary>
		public static DateOnly WeekStart(this DateOnly date, DayOfWeek firstDayOfWeek) => date.AddDays(-(((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7));

		public static DateOnly WeekEnd(this DateOnly date, DayOfWeek firstDayOfWeek) => date.WeekStart(firstDayOfWeek).AddDays(6);

		public static DateOnly Min(this DateOnly date, DateOnly other) => date < other ? date : other;

		public static DateOnly Max(this DateOnly date, DateOnly other) => date > other ? date : other;

		/// <summary>
		/// Every day from the date to the end, both included.
		/// </summary>
		[NotNull]
		public static IEnumerable<DateOnly> Through(this DateOnly date, DateOnly end)
		{
			// Yields nothing when end is before the date.
			for (var day = date; day <= end; day = day.AddDays(1))
			{
				yield return day;
			}
		}
	}
}
