/// <summary>
/// Pairs a license key with its validation options and offers a fixed default.
/// </summary>
internal record LicenseInfo(LicenseKey Source, LicenseValidation Options)
{
    /// <summary>
    /// Uses the empty key, a false flag and no date.
    /// </summary>
    public static readonly LicenseInfo Default = new(
        LicenseKey.Empty,
        new LicenseValidation(false, default(System.DateOnly?), ConstantSource.Mix(6), null));
}
