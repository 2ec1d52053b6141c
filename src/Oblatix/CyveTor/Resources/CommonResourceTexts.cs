/*
 * Holds the fixed message text reported for a wrong client version.
 */
namespace Oblatix.CyveTor.Resources
{
	public static class CommonResourceTexts
	{
		public const string WrongClientVersion = "Wrong client version.";
	}
}
