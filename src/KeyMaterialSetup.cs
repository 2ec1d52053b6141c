/*
 * Passes fixed key and IV bytes to TripleDesCipher and XmlCipher; TripleDesCipher throws until
 * both LoadKey and LoadIv have run.
 */
using System;
using System.Linq;

internal static class KeyMaterialSetup
{
	internal static void LoadKey()
	{
		var key = "KEY_PLACEHOLDER_24_BYTES";
		// Each char is cast to one byte, so the key is as many bytes as the string has characters.
		TripleDesCipher.SetKeyBytes(key.Select(o => (byte)o).ToArray());
		XmlCipher.SetKey(Convert.FromBase64String("XmlCipherKeyPlaceholderForAesKey"));
	}
	internal static void LoadIv()
	{
		var vector = "IV_PLACE";
		TripleDesCipher.SetIvBytes(vector.Select(o => (byte)o).ToArray());
		XmlCipher.SetIv(Convert.FromBase64String("XmlCipherIvPlaceholder=="));
	}
}
