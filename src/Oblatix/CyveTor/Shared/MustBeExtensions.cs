namespace Oblatix.CyveTor.Shared
{
	public static class MustBeExtensions
	{
		/// <summary>
		/// Throws when the value is not the expected one.
		/// </summary>
		public static void MustBe<T>(this T value, T expected)
		{
			if (!EqualityComparer<T>.Default.Equals(value, expected))
			{
				throw new InvalidOperationException($"Value {value} must be {expected}.");
			}
		}
	}
}
