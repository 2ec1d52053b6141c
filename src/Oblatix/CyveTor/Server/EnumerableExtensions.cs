/*
 * Two list helpers: a null-or-empty test, and removal of a set of items from a list.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server
{
	public static class EnumerableExtensions
	{
		public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection)
		{
			return collection == null || collection.Count == 0;
		}

		public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
		{
			foreach (var item in items)
			{
				// List.Remove drops only the first match, so an item listed twice in items removes
				// two copies.
				list.Remove(item);
			}
		}
	}
}
