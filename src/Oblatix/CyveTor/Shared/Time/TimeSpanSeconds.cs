/*
 * Small duration and hour types held as whole ints: seconds and minutes serialize to JSON as bare
 * numbers through nested converters, seconds convert down to minutes, and Sum helpers total
 * seconds over any sequence.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time
{
	/// <summary>
	/// A duration in whole seconds; JSON writes it as the number of seconds.
	/// </summary>
	[JsonConverter(typeof(Converter))]
	public readonly record struct TimeSpanSeconds(int Seconds) : IComparable<TimeSpanSeconds>
	{
		public static TimeSpanSeconds Zero => default;

		/// <summary>
		/// e.g. 5400 seconds give 1.5 hours.
		/// </summary>
		public double TotalHours => Seconds / 3600.0;

		/// <summary>
		/// Math.Round rounds halves to even: 1.5 s gives 2, 2.5 s also gives 2, and 0.4 s gives 0.
		/// </summary>
		public static TimeSpanSeconds FromTimeSpan(TimeSpan time) => new((int)Math.Round(time.TotalSeconds));

		public TimeSpanSeconds Add(TimeSpanSeconds other) => this + other;

		public int CompareTo(TimeSpanSeconds other) => Seconds.CompareTo(other.Seconds);

		public static TimeSpanSeconds operator +(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.Seconds + b.Seconds);
		public static TimeSpanSeconds operator -(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.Seconds - b.Seconds);
		/// <summary>
		/// The product is a decimal, e.g. 90 seconds times 0.5 gives 45.0.
		/// </summary>
		public static decimal operator *(TimeSpanSeconds a, decimal b) => a.Seconds * b;
		public static bool operator <(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds < b.Seconds;
		public static bool operator >(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds > b.Seconds;
		public static bool operator <=(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds <= b.Seconds;
		public static bool operator >=(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds >= b.Seconds;
		public static explicit operator int(TimeSpanSeconds a) => a.Seconds;
		public static explicit operator long(TimeSpanSeconds a) => a.Seconds;
		/// <summary>
		/// Integer division truncates toward zero: 119 seconds give 1 minute, and -119 give -1.
		/// </summary>
		public static explicit operator TimeSpanMinutes(TimeSpanSeconds a) => new(a.Seconds / 60);

		class Converter : JsonConverter<TimeSpanSeconds>
		{
			/// <summary>
			/// Reads only a JSON number that fits an int; GetInt32 throws for strings, fractions
			/// such as 1.5, or values out of range.
			/// </summary>
			public override TimeSpanSeconds Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetInt32());

			public override void Write(Utf8JsonWriter writer, TimeSpanSeconds value, JsonSerializerOptions options) => writer.WriteNumberValue(value.Seconds);
		}
	}

	/// <summary>
	/// A duration in whole minutes; JSON writes it as the number of minutes.
	/// </summary>
	[JsonConverter(typeof(Converter))]
	public readonly record struct TimeSpanMinutes(int Minutes)
	{
		public static TimeSpanMinutes Zero => default;

		public static bool operator <(TimeSpanMinutes a, TimeSpanMinutes b) => a.Minutes < b.Minutes;
		public static bool operator >(TimeSpanMinutes a, TimeSpanMinutes b) => a.Minutes > b.Minutes;

		class Converter : JsonConverter<TimeSpanMinutes>
		{
			public override TimeSpanMinutes Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetInt32());

			public override void Write(Utf8JsonWriter writer, TimeSpanMinutes value, JsonSerializerOptions options) => writer.WriteNumberValue(value.Minutes);
		}
	}

	/// <summary>
	/// A whole hour of the day; hours past 23 or below 0 wrap around the day.
	/// </summary>
	public readonly record struct TimeOnlyHours(int Hours)
	{
		public TimeOnlyHours AddHours(int hours) => new(Hours + hours);

		/// <summary>
		/// Wraps into 0 to 23: -1 gives (-1 + 24) % 24 = 23, and 25 gives 1; the extra +24 is
		/// needed because % keeps the sign of a negative hour.
		/// </summary>
		public static explicit operator TimeOnly(TimeOnlyHours a) => new((a.Hours % 24 + 24) % 24, 0);
	}

	public static class TimeSpanSecondsExtensions
	{
		public static TimeSpanSeconds Sum<T>([NotNull] this IEnumerable<T> items, [NotNull] Func<T, TimeSpanSeconds> selector)
		{
			// Totals as int through Enumerable.Sum, which throws OverflowException past
			// int.MaxValue seconds; an empty sequence gives zero.
			return new TimeSpanSeconds(items.Sum(i => selector(i).Seconds));
		}

		/// <summary>
		/// Nulls add nothing.
		/// </summary>
		public static TimeSpanSeconds Sum<T>([NotNull] this IEnumerable<T> items, [NotNull] Func<T, TimeSpanSeconds?> selector)
		{
			// e.g. 60 seconds, null and 30 seconds give 90.
			return new TimeSpanSeconds(items.Sum(i => selector(i)?.Seconds ?? 0));
		}
	}
}
