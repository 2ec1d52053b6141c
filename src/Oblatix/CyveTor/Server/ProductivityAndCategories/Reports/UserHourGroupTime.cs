using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports
{
	/// <summary>
	/// A user's time of one group within one hour of a day.
	/// </summary>
	public record UserHourGroupTime<T>(int UserId, DateOnly Date, int Hour, T Group, TimeSpanSeconds TotalTime);

	public static class UserHourGroupTime
	{
		/// <summary>
		/// Cuts the activities at the hours and sums each user's time of a group an hour, on the
		/// days from From to To.
		/// </summary>
		[NotNull]
		public static UserHourGroupTime<T>[] Create<T>([NotNull] IEnumerable<(int UserId, TimelineActivity Activity, T Group)> activities, DateOnly from, DateOnly to)
		{
			var seconds = new Dictionary<(int UserId, DateOnly Date, int Hour, T Group), double>();
			var periodStart = from.ToDateTime(TimeOnly.MinValue);
			var periodEnd = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
			foreach (var (userId, activity, group) in activities.Where(a => a.Activity.End > periodStart && a.Activity.Start < periodEnd))
			{
				for (var start = activity.Start; start < activity.End;)
				{
					var hourEnd = start.Date.AddHours(start.Hour + 1);
					var end = activity.End < hourEnd ? activity.End : hourEnd;
					var key = (userId, start.ToDateOnly(), start.Hour, group);
					if (key.Item2 >= from && key.Item2 <= to)
					{
						seconds[key] = seconds.GetValueOrDefault(key) + (end - start).TotalSeconds;
					}
					start = end;
				}
			}
			return seconds.Select(s => new UserHourGroupTime<T>(s.Key.UserId, s.Key.Date, s.Key.Hour, s.Key.Group, new TimeSpanSeconds((int)Math.Round(s.Value)))).ToArray();
		}
	}
}
