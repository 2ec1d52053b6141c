using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard
{
	/// <summary>
	/// One user's day: the time at work from the computer usage and the tags, against the work
	/// time expected that day.
	/// </summary>
	public class DayWorkSummary
	{
		public int UserId { get; init; }
		public DateOnly Date { get; init; }

		/// <summary>
		/// The first and last moment of activity, null without activity.
		/// </summary>
		public TimeOnly? Start { get; init; }
		public TimeOnly? End { get; init; }

		public TimeOnly? ExpectedStart { get; init; }
		public TimeOnly? ExpectedEnd { get; init; }

		/// <summary>
		/// The time of the active computer usage.
		/// </summary>
		public TimeSpanSeconds ActiveTime { get; init; }

		/// <summary>
		/// The active computer usage and the tagged time, overlaps once.
		/// </summary>
		public TimeSpanSeconds WorkTime { get; init; }

		/// <summary>
		/// From the first to the last moment of activity.
		/// </summary>
		public TimeSpanSeconds DayDuration { get; init; }

		/// <summary>
		/// From the first to the last active computer usage.
		/// </summary>
		public TimeSpanSeconds ComputerUsageDayDuration { get; init; }

		/// <summary>
		/// The active computer usage that no tag covers.
		/// </summary>
		public TimeSpanSeconds UntaggedTime { get; init; }

		/// <summary>
		/// The work time expected on a work day.
		/// </summary>
		public TimeSpanSeconds ExpectedWorkDayTime { get; init; }

		public bool IsWeekend { get; init; }

		[CanBeNull]
		public WorkDayEntry WorkFreeDay { get; init; }

		[CanBeNull]
		public WorkDayEntry AdditionalWorkDay { get; init; }

		/// <summary>
		/// The type of the approved leave on the day.
		/// </summary>
		[CanBeNull]
		public LeaveType LeaveType { get; init; }

		/// <summary>
		/// The day is not before the user's first activity.
		/// </summary>
		public bool IsAfterFirstActivityTime { get; init; }

		public bool IsWorkFreeDay => WorkFreeDay != null;

		/// <summary>
		/// A work day by the week (or an additional work day) that is not free of work, since the
		/// user's first activity, without leave.
		/// </summary>
		public bool ShouldBeAtWork => IsAfterFirstActivityTime && LeaveType == null && (AdditionalWorkDay != null || (!IsWeekend && !IsWorkFreeDay));

		public TimeSpanSeconds ExpectedWorkTime => ShouldBeAtWork ? ExpectedWorkDayTime : TimeSpanSeconds.Zero;

		public TimeSpanSeconds Overtime => WorkTime - ExpectedWorkTime;

		public bool ArrivedLate => ShouldBeAtWork && Start > ExpectedStart;

		public bool LeftEarly => ShouldBeAtWork && End < ExpectedEnd;

		/// <summary>
		/// Worked on a work day, less than expected.
		/// </summary>
		public bool WorkTimeViolation => ShouldBeAtWork && WorkTime > TimeSpanSeconds.Zero && WorkTime < ExpectedWorkTime;
	}

	/// <summary>
	/// The days from From to To of the users of the filter, grouped by user.
	/// </summary>
	public record DayWorkSummaryQuery(DateOnly From, DateOnly To)
	{
		[NotNull]
		public TimelineFilter Filter { get; init; } = new([]);

		[NotNull]
		public static DayWorkSummaryQuery GroupByUser(DateOnly from, DateOnly to)
		{
			return new DayWorkSummaryQuery(from, to);
		}
	}
}
