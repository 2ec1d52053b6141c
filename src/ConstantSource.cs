/// <summary>
/// Hands back the number it is given, as KeyXmlHelper.PassThrough does; it decodes nothing.
/// </summary>
internal static class ConstantSource
{
	internal static int Mix(int value)
	{
		return value;
	}
}
