using System.Security.Cryptography;

namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>
	/// Random tokens and secrets: 32 bytes, Base64.
	/// </summary>
	public class TokenGenerator
	{
		[NotNull]
		public string Generate()
		{
			return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
		}
	}
}
