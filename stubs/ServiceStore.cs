/// <summary>
/// Stand-in for the outside licensing service, which can't be reached here: it refuses every
/// licence name and key.
/// </summary>
internal class ServiceStore : IServiceStore
{
    public LicenseValidation GetLicense(string key, string secret)
    {
        return null;
    }
}
