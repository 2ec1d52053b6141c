/*
 * Returns the value unchanged, or throws naming the caller's argument expression when it is null.
 */
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Shared
{
	public static class MustNotBeNullExtensions
	{
		[NotNull]
		public static T MustNotBeNull<T>([CanBeNull] this T value, [CallerArgumentExpression(nameof(value))] string name = null)
		{
			return value ?? throw new InvalidOperationException(name + " must not be null.");
		}
	}
}
