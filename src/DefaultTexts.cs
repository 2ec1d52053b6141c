using System;

/// <summary>
/// Holds the program's hidden default texts. They are not decoded here.
/// </summary>
internal static class DefaultTexts
{
	internal static string SecondaryText => throw new NotSupportedException(nameof(SecondaryText) + " is hidden.");
	internal static string TertiaryText => throw new NotSupportedException(nameof(TertiaryText) + " is hidden.");
}
