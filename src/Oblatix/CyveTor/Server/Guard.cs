/*
 * Throws ArgumentNullException for a null reference, named by the caller's argument expression.
 */
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server
{
	public static class Guard
	{
		public static void NotNull<T>([CanBeNull] T value, [CallerArgumentExpression(nameof(value))] string name = null) where T : class
		{
			if (value == null)
			{
				throw new ArgumentNullException(name);
			}
		}
	}
}
