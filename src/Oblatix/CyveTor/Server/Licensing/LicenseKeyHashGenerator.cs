/*
 * Turns a license key into Base64 text of its MD5 digest over UTF-8 bytes, always 24 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        public static string GenerateHash(string licenseKey)
        {
            return Convert.ToBase64String(
                MD5.HashData(
                    Encoding.UTF8.GetBytes(licenseKey)));
        }
    }
}
