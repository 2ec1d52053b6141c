/*
 * Exposes the assembly that contains MainAssembly, found through its type.
 */
using System.Reflection;

namespace Oblatix.CyveTor
{
	public static class MainAssembly
	{
		[NotNull]
		public static Assembly Current => typeof(MainAssembly).Assembly;
	}
}
