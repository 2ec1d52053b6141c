/// <summary>
/// Two display modes, Hex and Base32; Hex is the default value.
/// </summary>
internal enum DisplayMode
{
	Hex,
	Base32
}
