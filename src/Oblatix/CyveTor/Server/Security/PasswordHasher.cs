/*
 * Hashes passwords for storage and checks a password against a stored hash; both paths use the
 * same PBKDF2 derivation in Hash.
 */
using System.Security.Cryptography;

namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>
	/// PBKDF2 (SHA-256) with a random salt: "iterations.salt.hash", Base64.
	/// </summary>
	public class PasswordHasher
	{
		[NotNull]
		public string HashPassword([NotNull] string password)
		{
			var salt = RandomNumberGenerator.GetBytes(16);
			// For example, "100000." is followed by 24 Base64 characters for the 16-byte salt, a
			// dot, and 44 characters for the 32-byte hash.
			return Iterations + "." + Convert.ToBase64String(salt) + "." + Convert.ToBase64String(Hash(password, salt, Iterations));
		}

		public bool VerifyPassword([CanBeNull] string passwordHash, [NotNull] string password)
		{
			var parts = passwordHash?.Split('.');
			// A null hash, a wrong part count or a non-numeric count gives false. The count is
			// read from the stored value, so hashes made with another count still verify.
			if (parts is not { Length: 3 } || !int.TryParse(parts[0], out var iterations))
			{
				return false;
			}
			// FixedTimeEquals takes the same time wherever the bytes differ, and returns false on
			// a length mismatch.
			return CryptographicOperations.FixedTimeEquals(Hash(password, Convert.FromBase64String(parts[1]), iterations), Convert.FromBase64String(parts[2]));
		}

		static byte[] Hash(string password, byte[] salt, int iterations)
		{
			return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
		}

		const int Iterations = 100_000;
	}
}
