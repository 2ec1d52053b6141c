/*
 * Turns timeline activities into per-day work summaries. For each requested user it clips the
 * Active computer-usage intervals and the tag intervals to each calendar day and merges them. It
 * then measures their length and span and combines them with the user's work-time settings, the
 * global work-free and additional work days, and leave. GetAsync loads every input once and
 * computes the days in memory. Merge yields sorted, non-overlapping intervals, which Length and
 * Span rely on.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard
{
	/// <summary>
	/// Computes the users' days from their computer usage ("Active" activities) and tags, the
	/// work-time settings and the approved leave.
	/// </summary>
	public class DayWorkSummaryReader([NotNull] GlobalAppSettings appSettings, [NotNull] ITimelineService timelineService, [NotNull] LeaveService leaveService, [NotNull] LeaveTypeDatabase leaveTypeDatabase)
	{
		public const string ActiveActivityName = "Active";

		/// <summary>
		/// One summary for every day of the query, for each user of the filter with any active
		/// computer usage.
		/// </summary>
		[ItemNotNull]
		public async Task<IReadOnlyDictionary<int, DayWorkSummary[]>> GetAsync([NotNull] DayWorkSummaryQuery query, CancellationToken cancellationToken = default)
		{
			// One snapshot supplies both the global and the per-user work time, so every day sees
			// the same settings.
			var snapshot = appSettings.GetSnapshot();
			var workTime = snapshot.GetWorkTime();
			var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
			var usage = query.Filter.GetActivities(timelines, TimelineSchema.ComputerUsage);
			var tags = query.Filter.GetActivities(timelines, TimelineSchema.Tags);
			var leaves = await leaveService.GetAsync(new LeaveQuery(query.Filter.UserIds, query.From, query.To, true), cancellationToken).ConfigureAwait(false);
			var leaveTypes = await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

			var summaries = new Dictionary<int, DayWorkSummary[]>();
			// Distinct keeps a repeated user id from being computed twice.
			foreach (var userId in query.Filter.UserIds.Distinct())
			{
				var active = usage.Where(a => a.UserId == userId && a.Activity.Name == ActiveActivityName).Select(a => a.Activity).ToArray();
				// A user with no Active activity at all gets no entry, not a row of empty days.
				if (active.Length == 0)
				{
					continue;
				}
				// Taken over all of the user's Active activities, not only those inside the query
				// range.
				var firstActivityDate = active.Min(a => a.Start).ToDateOnly();
				var tagged = tags.Where(a => a.UserId == userId).Select(a => a.Activity).ToArray();
				var userWorkTime = snapshot.GetUserWorkTime(userId);
				summaries[userId] = query.From.Through(query.To).Select(date =>
				{
					var activeTime = Merge(active, date);
					var taggedTime = Merge(tagged, date);
					// Active and tagged intervals are merged together so overlap counts once; e.g.
					// active 9:00–12:00 and a tag 11:00–13:00 give 4 hours of work time.
					var all = Merge(active.Concat(tagged), date);
					var dayWorkTime = Length(all);
					// The first leave whose From..To range, both ends included, contains the date
					// is used.
					var leave = leaves.FirstOrDefault(l => l.UserId == userId && l.From <= date && date <= l.To);
					// With the example above, UntaggedTime is 4h − 2h = 2h. A missing
					// ExpectedHoursPerDay counts as 0, and 7.5 hours becomes 27000 seconds,
					// truncated. Any day not in the user's WeekDays counts as weekend.
					return new DayWorkSummary
					{
						UserId = userId,
						Date = date,
						Start = all.Count == 0 ? null : TimeOnly.FromDateTime(all[0].Start),
						End = all.Count == 0 ? null : TimeOnly.FromDateTime(all[^1].End),
						ExpectedStart = userWorkTime.StartTime,
						ExpectedEnd = userWorkTime.EndTime,
						ActiveTime = Length(activeTime),
						WorkTime = dayWorkTime,
						DayDuration = Span(all),
						ComputerUsageDayDuration = Span(activeTime),
						UntaggedTime = dayWorkTime - Length(taggedTime),
						ExpectedWorkDayTime = new TimeSpanSeconds((int)((userWorkTime.ExpectedHoursPerDay ?? 0) * 3600)),
						IsWeekend = !userWorkTime.WeekDays.Contains(date.DayOfWeek),
						WorkFreeDay = workTime.WorkFreeDays.FirstOrDefault(d => d.Date == date),
						AdditionalWorkDay = workTime.AdditionalWorkDays.FirstOrDefault(d => d.Date == date),
						LeaveType = leave == null ? null : leaveTypes.FirstOrDefault(t => t.Id == leave.LeaveTypeId),
						IsAfterFirstActivityTime = date >= firstActivityDate,
					};
				}).ToArray();
			}
			return summaries;
		}

		/// <summary>
		/// The day of the user's first active computer usage; null without any.
		/// </summary>
		public async Task<DateOnly?> GetFirstActivityDateAsync(int userId, CancellationToken cancellationToken)
		{
			// Min over nullable dates gives null when the user has no Active activity.
			return (await new TimelineFilter([userId]).GetActivitiesAsync(timelineService, TimelineSchema.ComputerUsage, cancellationToken).ConfigureAwait(false))
				.Where(a => a.Activity.Name == ActiveActivityName)
				.Select(a => (DateOnly?)a.Activity.Start.ToDateOnly())
				.Min();
		}

		/// <summary>
		/// The activities' time within the day, overlaps joined, in order.
		/// </summary>
		[NotNull]
		internal static List<(DateTime Start, DateTime End)> Merge([NotNull] IEnumerable<TimelineActivity> activities, DateOnly date)
		{
			// The day runs from midnight to the next midnight. Activities are clipped to it, and
			// any that end up empty or outside it fail Start < End and are dropped.
			var dayStart = date.ToDateTime(TimeOnly.MinValue);
			var dayEnd = dayStart.AddDays(1);
			var merged = new List<(DateTime Start, DateTime End)>();
			foreach (var (start, end) in activities.Select(a => (Start: a.Start < dayStart ? dayStart : a.Start, End: a.End > dayEnd ? dayEnd : a.End)).Where(a => a.Start < a.End).OrderBy(a => a.Start))
			{
				// Input is sorted by start, so an interval starting at or before the last merged
				// end overlaps or touches it, and the two join.
				if (merged.Count > 0 && start <= merged[^1].End)
				{
					// The end moves only if later, so an interval inside the previous one changes
					// nothing; e.g. 9–12 then 10–11 stays 9–12.
					merged[^1] = (merged[^1].Start, end > merged[^1].End ? end : merged[^1].End);
				}
				else
				{
					merged.Add((start, end));
				}
			}
			return merged;
		}

		internal static TimeSpanSeconds Length([NotNull] List<(DateTime Start, DateTime End)> times)
		{
			// Sum of the interval lengths, zero for an empty list; on merged input no time counts
			// twice.
			return TimeSpanSeconds.FromTimeSpan(times.Aggregate(TimeSpan.Zero, (sum, time) => sum + (time.End - time.Start)));
		}

		static TimeSpanSeconds Span(List<(DateTime Start, DateTime End)> times)
		{
			// From the first start to the last end, gaps included; e.g. 9–10 and 14–15 span 6
			// hours while Length gives 2.
			return times.Count == 0 ? TimeSpanSeconds.Zero : TimeSpanSeconds.FromTimeSpan(times[^1].End - times[0].Start);
		}
	}
}
