/*
 * Converts a DateTime to its calendar date, dropping the time of day.
 */
namespace Oblatix.CyveTor.Shared.Helpers
{
	public static class DateTimeExtensions
	{
		public static DateOnly ToDateOnly(this DateTime time)
		{
			return DateOnly.FromDateTime(time);
		}
	}
}
