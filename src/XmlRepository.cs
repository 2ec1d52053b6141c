/*
 * Stores data-protection key elements as AES-encrypted files, one file per key, in a "keys" folder
 * under the data directory. XmlCipher holds a single static key and IV, shared by every
 * repository, and SetKey and SetIv must both run before any store or load or the cipher throws.
 * Reading decrypts each top-level .xml file. Files that fail to decrypt or parse are logged,
 * deleted and left out of the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using static System.IO.File;
using static Oblatix.CyveTor.Shared.GlobalAppSettingsSnapshotDirExtensions;

internal static class XmlCipher
{
  /// <summary>
  /// Each resolver returns the array captured by the last SetKey or SetIv call.
  /// </summary>
  private static Func<byte[]> AesKeyResolver;
  private static Func<byte[]> AesIVResolver;



  internal static void SetKey(byte[] key) { AesKeyResolver = () => key; }
  internal static void SetIv(byte[] iv) { AesIVResolver = () => iv; }



  public static byte[] Encrypt(XElement element)
  {
    if (AesKeyResolver == null || AesIVResolver == null) throw new InvalidOperationException("Key or IV resolver is not initialized.");

    using Aes aes = Aes.Create();
    // The key must be a valid AES length (16, 24 or 32 bytes), or CreateEncryptor throws.
    using var transform = aes.CreateEncryptor(AesKeyResolver(), AesIVResolver());
    using var memoryStream = new MemoryStream();
    using var cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);

    element.Save(cryptoStream);
    // Writes the padded final block, and without it the output would be cut short.
    cryptoStream.FlushFinalBlock();

    memoryStream.Position = 0;
    return memoryStream.ToArray();
  }



  public static XElement Decrypt(byte[] encryptedData)
  {
    if (AesKeyResolver == null || AesIVResolver == null) throw new InvalidOperationException("Key or IV resolver is not initialized.");

    using Aes aes = Aes.Create();
    using var transform = aes.CreateDecryptor(AesKeyResolver(), AesIVResolver());
    using var memoryStream = new MemoryStream();
    // The decrypting stream writes plaintext into memoryStream, and FlushFinalBlock strips the
    // padding. Bad data or a wrong key usually throws here, which LoadElement catches.
    using var cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);

    cryptoStream.Write(encryptedData);
    cryptoStream.FlushFinalBlock();

    memoryStream.Position = 0;
    // Rewound so XElement.Load parses from the first plaintext byte.
    return XElement.Load(memoryStream);
  }
}



internal class FileXmlKeyRepository : IXmlRepository
{
  private readonly IGlobalAppSettingsSnapshot _settings;
  private readonly ILogger _logger;



  public FileXmlKeyRepository(IGlobalAppSettingsSnapshot settings, ILoggerFactory loggerFactory)
  {
    _settings = settings;
    _logger = loggerFactory.CreateLogger<CyveTorAuthenticationModule>();
  }



  public IReadOnlyCollection<XElement> GetAllElements()
  {
    var keysDir = GetKeysDir();

    // A missing folder means no keys have been stored yet.
    if (!keysDir.Exists) return [];

    // Failed loads return null and are filtered out, so one bad file doesn't stop the rest.
    return keysDir.EnumerateFileSystemInfos("*.xml", SearchOption.TopDirectoryOnly)
                  .Select(LoadElement)
                  .Where(it => it != null)
                  .ToArray();
  }



  public void StoreElement(XElement element, string friendlyName)
  {
    if (element == null) throw new ArgumentNullException(nameof(element));

    // Letters, digits and dashes only ("key-" and a GUID), so the name cannot add separators or
    // ".." and the file stays inside the keys folder.
    if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(c => char.IsLetterOrDigit(c) || c == '-')) throw new InvalidOperationException($"Invalid friendly name: '{friendlyName}'. Only letters, digits and dashes are allowed.");

    var keysDir = GetKeysDir();

    var filePath = Path.Combine(keysDir.FullName, friendlyName + ".xml");

    // Create does nothing when the folder already exists.
    keysDir.Create();

    // WriteAllBytes replaces any file of the same name.
    WriteAllBytes(filePath, XmlCipher.Encrypt(element));
    _logger.LogInformation("Key stored: " + friendlyName + ", " + filePath);
  }



  private XElement LoadElement(string path)
  {
    try
    {
      return XmlCipher.Decrypt(ReadAllBytes(path));
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Key load failed: '{Path}'.", path);

      // The unreadable file is removed, so later calls don't log the same failure again.
      File.Delete(path);
    }

    return null;
  }



  private DirectoryInfo GetKeysDir()
  {
    // Resolves to <DataDir>/keys, and it is evaluated on each call.
    return new DirectoryInfo(Path.Combine(_settings.DataDir(), "keys"));
  }



  private XElement LoadElement(FileSystemInfo file)
  {
    return LoadElement(file.FullName);
  }
}
