/*
 * Encrypts and decrypts strings with Triple DES using key and IV bytes handed in through the
 * setters. Text is encoded as UTF-8 before encryption and the result returned as Base64; Decrypt
 * reverses both steps. Both throw until the key and IV have been set.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor;
using Oblatix.CyveTor.Resources;

internal static class TripleDesCipher
{
	internal static void SetKeyBytes(byte[] key)
	{
		// The delegate hands back the same array on every call.
		_key = () => key;
	}
	internal static void SetIvBytes(byte[] vector)
	{
		_vector = () => vector;
	}
	[NotNull]
	internal static string Encrypt([NotNull] string s)
	{
		GuardVersion();
		using var tripleDesCryptoService = TripleDES.Create();
		// With the default CBC mode and PKCS7 padding, 5 UTF-8 bytes pad to one 8-byte block,
		// giving 12 Base64 characters.
		using var cryptoTransform = tripleDesCryptoService.CreateEncryptor(_key(), _vector());

		var buffer = Encoding.UTF8.GetBytes(s);
		return Convert.ToBase64String(cryptoTransform.TransformFinalBlock(buffer, 0, buffer.Length));
	}
	[NotNull]
	internal static string Decrypt([NotNull] string s)
	{
		GuardVersion();
		using var tripleDesCryptoService = TripleDES.Create();
		using var cryptoTransform = tripleDesCryptoService.CreateDecryptor(_key(), _vector());

		// Text that is not valid Base64 throws a FormatException here.
		var buffer = Convert.FromBase64String(s);
		return Encoding.UTF8.GetString(cryptoTransform.TransformFinalBlock(buffer, 0, buffer.Length));
	}
	static void GuardVersion()
	{
		// Each field is null until its setter runs, and either one missing blocks both operations.
		if (_key == null || _vector == null)
		{
			throw new InvalidOperationException(CommonResourceTexts.WrongClientVersion);
		}
	}
	static Func<byte[]> _key;
	static Func<byte[]> _vector;
}
