/*
 * Exception carrying no extra data, offering the usual constructors: empty, with a message, or
 * with a message and an inner exception.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

public class SHA1EncryptionNotSupportedException : Exception
{
    public SHA1EncryptionNotSupportedException()
    {
    }

    public SHA1EncryptionNotSupportedException(string message) : base(message)
    {
    }

    public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
    {
    }
}
