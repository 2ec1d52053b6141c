using System;

/// <summary>
/// Holds the program's hidden strings. They are not decoded here.
/// </summary>
internal static class StringLookup
{
	internal static string yeq(int n)
	{
		throw new NotSupportedException("String " + n + " is hidden.");
	}
}
