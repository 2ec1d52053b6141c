/// <summary>
/// Holds a license kind with a trimmed key and secret, and converts it to and from text:
/// "Key/Secret" for promo keys, or the "Free key" marker.
/// </summary>
internal record LicenseKey(LicenseType Kind, string Key, string Secret)
{
    public string Key { get; } = Key?.Trim();

    public string Secret { get; } = Secret?.Trim();

    public static LicenseKey Create(string key, string secret)
    {
        return new LicenseKey(LicenseType.PromoCyveTor, key, secret);
    }

    /// <summary>
    /// Generates string representation.
    /// </summary>
    /// <returns></returns>
    public string Serialize()
    {
        if (Kind == LicenseType.None)
            return "Free key";

        if (Kind == LicenseType.PromoCyveTor)
        {
            if (!string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(Secret))
                return Key + "/" + Secret;
        }

        // A promo key lacking its key or secret yields empty text, which Parse turns back into
        // null.
        return string.Empty;
    }

    public static LicenseKey Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (text == "Free key") {
            return new LicenseKey(LicenseType.None, null, null);
        }

        // For "AB/CD" the key is "AB" and the secret "CD"; any parts after a second slash are
        // dropped.
        var split = text.Split('/');
        return new LicenseKey(LicenseType.PromoCyveTor, split[0], split[1]);
    }

    public static readonly LicenseKey Empty = new(LicenseType.None, null, null);
}
