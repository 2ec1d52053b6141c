using System.Security.Cryptography;

namespace Oblatix.CyveTor.Shared
{
	/// <summary>
	/// A random value that marks one version of a record; equal values mean the same version.
	/// </summary>
	public record RandomSequence(string Value)
	{
		[NotNull]
		public static RandomSequence New()
		{
			return new RandomSequence(Convert.ToHexString(RandomNumberGenerator.GetBytes(8)));
		}
	}
}
