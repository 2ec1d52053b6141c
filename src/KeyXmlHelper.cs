////////////////////////////////////////////////////////////////////
/// Helper Functions
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;


/// <summary>
/// Static helpers for key material. They read and write RSA keys as XML, convert bytes to grouped
/// hex or a custom base-32 text, wrap a symmetric key and IV under RSA, encrypt string dictionaries
/// and strings, find a bundled resource value, and handle file deletion and tracing.
/// </summary>
internal static class KeyXmlHelper
{
    /// <summary>
    /// Defaults to true, so DeleteFileSafely traces delete failures instead of rethrowing them.
    /// </summary>
    public static bool SilentFileErrors { get; set; } = true;

    /// <summary>
    /// When true, CreateRsaProvider skips the default 2048-bit constructor and goes straight to the
    /// machine-key-store CSP path, which throws off Windows.
    /// </summary>
    public static bool UseCspProviderOnly { get; set; }

    #region Public Methods

    /// <summary>
    /// Maps a string to one of 25 bucket names, "0" to "24". The signed hash modulo 25 lies in
    /// -24..24, and Math.Abs folds that onto 0..24. A null input also yields "0", so it shares that
    /// bucket with real hashes.
    /// </summary>
    public static string HashToBucketKey(string value)
    {
        if (value == null)
            return "0";

        var hashValue = HashCodeValue(value);

        hashValue = Math.Abs(hashValue % 25);
        return hashValue.ToString(CultureInfo.InvariantCulture);
    }

    const string ValidCodeChars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// Returns input with every character found in chars dropped, keeping the order of the rest; a
    /// null input returns null.
    /// </summary>
    public static string RemoveChars(string input, string chars)
    {
        if (input == null)
            return null;

        var sb = new StringBuilder();

        foreach (char c in input)
        {
            if (chars.IndexOf(c, 0) < 0)
                sb.Append(c);
        }

        return sb.ToString();
    }

    #endregion

    #region Xml

    public static byte[] ReadBase64Element(XmlReader reader)
    {
        string base64 = reader.ReadElementString();
        // Spaces, tabs and line breaks are stripped first, so wrapped or indented element text
        // decodes to the same bytes.
        return Convert.FromBase64String(RemoveChars(base64, " \r\n\t"));
    }

    public static byte[] ReadNamedBase64Element(XmlReader reader, string localname)
    {
        string base64 = reader.ReadElementString(localname);
        return Convert.FromBase64String(RemoveChars(base64, " \r\n\t"));
    }

    public static void WriteBase64Element(XmlWriter writer, string localname, byte[] input)
    {
        string base64Value = Convert.ToBase64String(input);
        writer.WriteElementString(localname, base64Value);
    }

    /// <summary>
    /// Writes Modulus and Exponent first, then the six private fields only when includePrivateKey
    /// is set, all as base64 child elements. ReadRsaKey accepts the result in any order.
    /// </summary>
    public static void WriteRsaKey(RSACryptoServiceProvider key, XmlWriter xmlWriter, string elementName, bool includePrivateKey)
    {
        RSAParameters rsaParameters = key.ExportParameters(includePrivateKey);

        xmlWriter.WriteStartElement(elementName);

        WriteBase64Element(xmlWriter, "Modulus", rsaParameters.Modulus);
        WriteBase64Element(xmlWriter, "Exponent", rsaParameters.Exponent);
        if (includePrivateKey)
        {
            WriteBase64Element(xmlWriter, "P", rsaParameters.P);
            WriteBase64Element(xmlWriter, "Q", rsaParameters.Q);
            WriteBase64Element(xmlWriter, "DP", rsaParameters.DP);
            WriteBase64Element(xmlWriter, "DQ", rsaParameters.DQ);
            WriteBase64Element(xmlWriter, "InverseQ", rsaParameters.InverseQ);
            WriteBase64Element(xmlWriter, "D", rsaParameters.D);
        }

        xmlWriter.WriteEndElement();
    }

    public static void ReadRsaKey(RSACryptoServiceProvider key, XmlReader xmlReader, string elementName)
    {
        RSAParameters rsaParameters = new RSAParameters();

        xmlReader.ReadStartElement(elementName);

        // Each known child is read by name in any order, and `continue` resumes the while loop
        // after ReadElementString has moved past it. A name that matches no case falls through to
        // the throw. Fields never seen stay null in the RSAParameters passed to ImportParameters.
        while (xmlReader.IsStartElement())
        {
            // Name includes any namespace prefix, so a prefixed element matches no case and is
            // rejected.
            string localName = xmlReader.Name;
            string errorMessage;

            switch (localName)
            {
                case "DP":
                    rsaParameters.DP = ReadBase64Element(xmlReader);
                    continue;

                case "DQ":
                    rsaParameters.DQ = ReadBase64Element(xmlReader);
                    continue;

                case "Q":
                    rsaParameters.Q = ReadBase64Element(xmlReader);
                    continue;

                case "P":
                    rsaParameters.P = ReadBase64Element(xmlReader);
                    continue;

                case "Modulus":
                    rsaParameters.Modulus = ReadBase64Element(xmlReader);
                    continue;

                case "Exponent":
                    rsaParameters.Exponent = ReadBase64Element(xmlReader);
                    continue;

                case "D":
                    rsaParameters.D = ReadBase64Element(xmlReader);
                    continue;

                case "InverseQ":
                    rsaParameters.InverseQ = ReadBase64Element(xmlReader);
                    continue;
            }

            errorMessage = "UnknownElement, For RsaKeyValue element, found {0}";
            throw new InvalidOperationException(string.Format(errorMessage, xmlReader.Name));
        }

        xmlReader.ReadEndElement();
        key.ImportParameters(rsaParameters);
    }

    #endregion

    #region Encoding / Decoding

    /// <summary>
    /// Prints each byte as two uppercase hex digits and puts " - " before every even index after
    /// the first, giving byte pairs. Example: {0x0A,0x1B,0x2C} becomes "0A1B - 2C". An empty array
    /// gives "".
    /// </summary>
    public static string FormatHexDashed(byte[] value)
    {
        var sb = new StringBuilder();
        for (int inx = 0; inx < value.Length; inx += 1)
        {
            if (inx > 0)
            {
                if (((inx) % 2) == 0)
                    sb.Append(" - ");
            }

            sb.Append(value[inx].ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reverses FormatHexDashed. Spaces and dashes are removed, so "0A1B - 2C" becomes "0A1B2C" and
    /// parses to three bytes. A null input, or an odd digit count after removal, raises
    /// FormatException.
    /// </summary>
    public static byte[] ParseHexBytes(string hexString)
    {
        string content = RemoveChars(hexString, " -");
        if (content == null || (content.Length % 2) != 0) throw new FormatException("Invalid HEX number");

        // PassThrough returns its argument unchanged, so the buffer holds exactly half the digit
        // count.
        var buffer = new byte[PassThrough(content.Length / 2)];
        for (int readidx = 0, writeidx = 0; readidx < content.Length; readidx += 2, writeidx += 1)
        {
            string hex = content.Substring(readidx, 2);
            buffer[writeidx] = byte.Parse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }

        return buffer;
    }

    /// <summary>
    /// Emits 5-bit groups starting from the least significant bits of each byte. bitPos minus 5 is
    /// the bit offset in value[inx] where the next group starts. Above 8 the group spans two bytes;
    /// at exactly 8 it uses bits 3..7 and moves to the next byte. Example: {0xFF} gives digit 31
    /// 'Z' from bits 0..4. Then bitPos 10 takes 0xFF&gt;&gt;5 = 7, which is '9', and the result is
    /// "Z9".
    /// </summary>
    public static string ToBase32(byte[] value)
    {
        int bitPos = 5, inx = 0;

        var sb = new StringBuilder();
        while (inx < value.Length)
        {
            byte digit;
            if (bitPos > 8)
            {
                digit = (byte)(value[inx++] >> (bitPos - 5));
                if (inx != value.Length)
                    digit = (byte)(((byte)(value[inx] << (16 - bitPos)) >> 3) | digit);
                bitPos -= 3;
            }
            else if (bitPos == 8)
            {
                digit = (byte)(value[inx++] >> 3);
                bitPos -= 3;
            }
            else
            {
                digit = (byte)((byte)(value[inx] << (8 - bitPos)) >> 3);
                bitPos += 5;
            }

            sb.Append(ValidCodeChars[digit]);

            // A dash is appended whenever the text reaches 4, 9, 14... characters, giving groups
            // of four symbols like "ABCD-EFGH". A dash left at the very end is removed below.
            if ((sb.Length + 1) % 5 == 0)
                sb.Append('-');
        }

        if (sb.Length > 0 && sb[sb.Length - 1] == '-')
            sb.Remove(sb.Length - 1, 1);

        return sb.ToString();
    }

    /// <summary>
    /// Decodes ToBase32 output. Dashes and spaces are dropped and the text is upper-cased, so
    /// lowercase input is accepted. The output length is symbols*5/8 rounded down, which drops the
    /// padding bits of the final digit. For example, 4 symbols give 2 bytes.
    /// </summary>
    public static byte[] FromBase32(string base32)
    {
        var content = RemoveChars(base32, " -");
        content = content.ToUpper();

        var buffer = new byte[content.Length * 5 / 8];
        if (content.Length < 3)
        {
            // For two symbols, the one byte is symbol0 | symbol1<<5. For "Z9" that is 31 | 7<<5 =
            // 255, restoring {0xFF}.
            buffer[0] = (byte)(ValidCodeChars.IndexOf(content[0]) | ValidCodeChars.IndexOf(content[1]) << 5);
            return buffer;
        }

        int bits = ValidCodeChars.IndexOf(content[0]) | ValidCodeChars.IndexOf(content[1]) << 5;
        int bitCount = 10;
        int readidx = 2;
        // bits acts as a little-endian bit queue. Each output byte takes its low 8 bits, and 5-bit
        // symbols are then added above the remaining bitCount bits until at least 8 are queued or
        // the input runs out.
        for (int writeidx = 0; writeidx < buffer.Length; writeidx += 1)
        {
            buffer[writeidx] = (byte)bits;
            bits >>= 8;
            bitCount -= 8;

            for (; bitCount < 8 && readidx < content.Length; bitCount += 5)
                bits |= ValidCodeChars.IndexOf(content[readidx++]) << bitCount;
        }

        return buffer;
    }

    /// <summary>
    /// Base32 selects the 32-symbol form. Any other DisplayMode falls to grouped hex, and
    /// DecodeBytes must be given the same mode.
    /// </summary>
    public static string EncodeBytes(byte[] value, DisplayMode mode)
    {
        return (mode == DisplayMode.Base32) ? ToBase32(value) : FormatHexDashed(value);
    }

    public static byte[] DecodeBytes(string value, DisplayMode mode)
    {
        return (mode == DisplayMode.Base32) ? FromBase32(value) : ParseHexBytes(value);
    }

    #endregion

    #region Asymmetric Encryption

    /// <summary>
    /// The first attempt uses the default 2048-bit constructor and swallows any failure. The
    /// fallback needs Windows and stores the key in the machine key store, raising
    /// InvalidOperationException on other platforms.
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider result = null;
        if (!UseCspProviderOnly)
        {
            try
            {
                result = new RSACryptoServiceProvider(2048);
            }
            catch { }
        }

        if (result == null)
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) == false)
            {
                throw new InvalidOperationException("CspFlags_NotFriendlyAppsRequired");
            }

            CspParameters param = new CspParameters();
            param.Flags = CspProviderFlags.UseMachineKeyStore;
            result = new RSACryptoServiceProvider(2048, param);
        }

        return result;
    }

    /// <summary>
    /// Hashes with SHA-1 and signs that hash. VerifyData computes the same SHA-1 hash, so the two
    /// must stay paired.
    /// </summary>
    public static byte[] SignData(RSACryptoServiceProvider key, byte[] content)
    {
        var sha = SHA1.Create();
        var hash = sha.ComputeHash(content);

        // sign the hash
        return key.SignHash(hash, null);
    }

    public static bool VerifyData(RSACryptoServiceProvider key, byte[] content, byte[] signature)
    {
        var sha = SHA1.Create();
        var hash = sha.ComputeHash(content);

        return key.VerifyHash(hash, null, signature);
    }

    #endregion

    #region Symmetric Encryption

    /// <summary>
    /// Both values are RSA-encrypted with PKCS#1 v1.5 padding (fOAEP false). The layout is a 4-byte
    /// BitConverter length, the key ciphertext, another 4-byte length and the IV ciphertext, all
    /// base64 encoded. With a 2048-bit key each ciphertext is 256 bytes, so 520 bytes become 696
    /// base64 characters.
    /// </summary>
    public static string ExportEncryptedKey(RSACryptoServiceProvider key, SymmetricAlgorithm symmetricKey)
    {
        var stream = new MemoryStream();

        byte[] cryptoKey = key.Encrypt(symmetricKey.Key, false);
        byte[] cryptoIV = key.Encrypt(symmetricKey.IV, false);

        int length1 = cryptoKey.Length;
        stream.Write(BitConverter.GetBytes(length1), 0, 4);
        stream.Write(cryptoKey, 0, cryptoKey.Length);

        int length2 = cryptoIV.Length;
        stream.Write(BitConverter.GetBytes(length2), 0, 4);
        stream.Write(cryptoIV, 0, cryptoIV.Length);

        stream.Flush();
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Reads the layout written by ExportEncryptedKey. Decrypting needs the RSA private key, and
    /// the recovered Key and IV replace those on symmetricKey.
    /// </summary>
    public static void ImportEncryptedKey(RSACryptoServiceProvider key, SymmetricAlgorithm symmetricKey, string base64)
    {
        var input = Convert.FromBase64String(base64);
        var stream = new MemoryStream(input);

        var buffer = new byte[4];
        stream.Read(buffer, 0, buffer.Length);
        int cryptoKeyLength = BitConverter.ToInt32(buffer, 0);

        var cryptoKey = new byte[cryptoKeyLength];
        stream.Read(cryptoKey, 0, cryptoKey.Length);

        stream.Read(buffer, 0, buffer.Length);
        int cryptoIVLength = BitConverter.ToInt32(buffer, 0);

        var cryptoIV = new byte[cryptoIVLength];
        stream.Read(cryptoIV, 0, cryptoIV.Length);

        symmetricKey.Key = key.Decrypt(cryptoKey, false);
        symmetricKey.IV = key.Decrypt(cryptoIV, false);
    }

    /// <summary>
    /// Produces encrypted UTF-8 XML of the form
    /// &lt;Metadata&gt;&lt;name&gt;value&lt;/name&gt;...&lt;/Metadata&gt;. Each key's ToString
    /// becomes an element name and each value's ToString the text. Hashtable order is unspecified,
    /// so output order can vary.
    /// </summary>
    public static byte[] EncryptDictionary(SymmetricAlgorithm symmetricKey, Hashtable metadata)
    {
        var stream = new MemoryStream();
        using (var cryptoStream = new CryptoStream(stream, symmetricKey.CreateEncryptor(), CryptoStreamMode.Write))
        using (var xmlWriter = new XmlTextWriter(cryptoStream, Encoding.UTF8))
        {
            xmlWriter.WriteStartElement("Metadata");

            foreach (DictionaryEntry field in metadata)
                xmlWriter.WriteElementString(field.Key.ToString(), field.Value.ToString());

            xmlWriter.WriteEndElement();

            // Closing the writer and the CryptoStream writes the final padded block before
            // ToArray. MemoryStream.ToArray still works after the stream is closed.
            xmlWriter.Close();
            cryptoStream.Close();
            stream.Flush();
            return stream.ToArray();
        }
    }

    public static Hashtable DecryptDictionary(SymmetricAlgorithm symmetricKey, byte[] input)
    {
        var metadata = new Hashtable();

        using (var inputStream = new MemoryStream(input))
        using (var cryptoStream = new CryptoStream(inputStream, symmetricKey.CreateDecryptor(), CryptoStreamMode.Read))
        using (var xmlReader = new XmlTextReader(cryptoStream, XmlNodeType.Element, null))
        {
            // With no resolver set, external entities or DTDs are not fetched while reading the
            // decrypted XML.
            xmlReader.XmlResolver = null;
            xmlReader.ReadStartElement("Metadata");

            while (xmlReader.IsStartElement())
                metadata[xmlReader.Name] = xmlReader.ReadElementString();

            xmlReader.ReadEndElement();
        }

        return metadata;
    }

    /// <summary>
    /// Each call creates a new encryptor from the current Key and IV and encrypts the whole UTF-8
    /// text in one final block. DecryptString needs the same Key and IV.
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm symmetricKey, string plainText)
    {
        var input = Encoding.UTF8.GetBytes(plainText);

        return symmetricKey.CreateEncryptor().TransformFinalBlock(input, 0, input.Length);
    }

    public static string DecryptString(SymmetricAlgorithm symmetricKey, byte[] input)
    {
        var output = symmetricKey.CreateDecryptor().TransformFinalBlock(input, 0, input.Length);

        return Encoding.UTF8.GetString(output);
    }

    #endregion

    #region Reading Resources

    // Reads embedded resource from an assembly. Returns null if resource was not found
    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string ReadResourceValueForType(Assembly assembly, Type requestor)
    {
        string result = null;
        var assemblyName = assembly.GetName().Name;
        // Two resource names are tried: "<assembly>.schemas.bundle" first, then the same name
        // under ".Resources".
        var resourceName = assemblyName + ".schemas.bundle";

        // The resource is embedded in the assembly
        var inputStream = assembly.GetManifestResourceStream(resourceName);
        if (inputStream == null)
        {
            resourceName = assemblyName + ".Resources.schemas.bundle";
            inputStream = assembly.GetManifestResourceStream(resourceName);
        }

        if (inputStream != null)
        {
            IFormatter formatter = new BinaryFormatter();
            var data = formatter.Deserialize(inputStream) as object[];

            if (data != null)
            {
                // The deserialized bundle is expected to be an object array whose second element
                // is a Hashtable. The first trimmed key that begins with the requestor's full type
                // name wins. Enumeration order decides between several matching keys.
                var table = data[1] as Hashtable;
                if (table != null)
                {
                    foreach (DictionaryEntry item in table)
                    {
                        string name = item.Key as string;
                        if (name != null)
                        {
                            name = name.Trim();
                            if (name.IndexOf(requestor.FullName) == 0)
                            {
                                result = item.Value as string;
                                break;
                            }
                        }
                    }
                }
            }

            inputStream.Close();
        }

        return result;
    }

    internal static void DeleteFileSafely(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            if (!SilentFileErrors)
                throw;

            // The exception message and the path are format arguments 0 and 1 of the DefaultTexts
            // text.
            string message = string.Format(CultureInfo.CurrentCulture, DefaultTexts.SecondaryText, ex.Message, path);
            WriteTraceMessage(DefaultTexts.TertiaryText, message);
        }
    }

    internal static void WriteTraceMessage(string caption, string message)
    {
        // Trace output is written only for non-interactive processes, such as services.
        // Interactive runs get no message.
        if (!Environment.UserInteractive)
            System.Diagnostics.Trace.WriteLine(caption + ": " + message);
    }

    #endregion

    /// <summary>
    /// Prefers the path given by the design-time type-resolution service from the license context.
    /// Otherwise it uses the type's assembly directory, or the app base directory when type is
    /// null.
    /// </summary>
    internal static string GetAssemblyDirectory(System.ComponentModel.LicenseContext context, Type type)
    {
        string appRoot = null;
        if (context != null && type != null)
        {
            var resolutionService = (System.ComponentModel.Design.ITypeResolutionService)context.GetService(typeof(System.ComponentModel.Design.ITypeResolutionService));
            if (resolutionService != null)
            {
                appRoot = resolutionService.GetPathOfAssembly(type.Assembly.GetName());
                appRoot = System.IO.Path.GetDirectoryName(appRoot);
            }
        }

        if (appRoot == null)
        {
            if (type == null)
                appRoot = AppDomain.CurrentDomain.BaseDirectory;
            else appRoot = System.IO.Path.GetDirectoryName(type.Assembly.Location);
        }

        return appRoot;
    }

    internal static int PassThrough(int value) { return value; }

    internal static bool BytesEqual(byte[] value1, byte[] value2)
    {
        // The same reference, including both being null, counts as equal. The comparison returns
        // at the first differing byte.
        if (value1 == value2) return true;
        if (value1 == null || value2 == null) return false;
        if (value1.Length != value2.Length) return false;

        for (int idx = 0; idx < value1.Length; idx += 1)
            if (value1[idx] != value2[idx]) return false;

        return true;
    }

    /// <summary>
    /// Uses the same multiply-by-33 (shift 5 plus add) and XOR hash as HashCodeValue, but over
    /// bytes. A negative remainder of %5000 wraps when cast to ushort. For example -1 becomes
    /// 65535, so results fall in 0..4999 or 60537..65535.
    /// </summary>
    internal static ushort ComputeChecksum(byte[] value)
    {
        int hash = unchecked((int)2166136261);
        foreach (var val in value)
            hash = unchecked((hash << 5) + hash) ^ val;

        hash %= 5000;
        return (ushort)hash;
    }

    /// <summary>
    /// Starts from a fixed seed and, for each character, multiplies by 33 through wrapping
    /// shift-and-add, then XORs in the character code. Overflow wraps because of unchecked.
    /// </summary>
    private static int HashCodeValue(string s)
    {
        int hash = unchecked((int)2166136261);
        foreach (var val in s)
            hash = unchecked((hash << 5) + hash) ^ val;
        return hash;
    }
}
