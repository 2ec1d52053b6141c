namespace Oblatix.CyveTor.Shared.Intervals
{
	/// <summary>
	/// From Start to End, both included.
	/// </summary>
	public record Interval<T>(T Start, T End);

	public static class Interval
	{
		[NotNull]
		public static Interval<T> Create<T>(T start, T end)
		{
			return new Interval<T>(start, end);
		}

		/// <summary>
		/// From the earliest start to the latest end of the intervals.
		/// </summary>
		[NotNull]
		public static Interval<T> GetSpan<T>([NotNull] this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
		{
			var all = intervals.ToArray();
			return new Interval<T>(all.Select(i => i.Start).Min(), all.Select(i => i.End).Max());
		}
	}
}
