/*
 * Builds the current license info from the global client settings. The stored license text is
 * parsed into a key, the key is checked through the service store, and the result is paired with
 * that check. Null means there was no license text or the check returned nothing. The free key
 * skips the service call and yields the default.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;

internal class LicenseInfoProvider
{
    private readonly GlobalAppSettings globalAppSettings;
    private readonly IServiceStore serviceStore;

    public LicenseInfoProvider(
        GlobalAppSettings globalAppSettings,
        IServiceStore serviceStore)
    {
        this.globalAppSettings = globalAppSettings;
        this.serviceStore = serviceStore;
    }

    public LicenseInfo GetLicense()
    {
        var clientSettings = globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        var licensing = clientSettings?.Licensing;

        Guard.NotNull(licensing);

        var licenseKey = LicenseKey.Parse(licensing?.License);

        if (licenseKey is null)
        {
            return null;
        }

        if (licenseKey.Kind == LicenseType.None)
        {
            return LicenseInfo.Default;
        }

        // Key and secret arrive already trimmed by LicenseKey.
        var validation = serviceStore.GetLicense(licenseKey.Key, licenseKey.Secret);

        if (validation is null)
        {
            return null;
        }

        return new(licenseKey, validation);
    }
}
