using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Stores the licence key in the global client settings (Licensing.License), where
/// LicenseInfoProvider reads it.
/// </summary>
internal class LicenseWriter
{
    private readonly GlobalAppSettings _globalAppSettings;

    public LicenseWriter(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public async Task StoreLicenseKeyAsync(LicenseKey licenseKey, CancellationToken cancellationToken)
    {
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Set("Licensing.License", licenseKey.Serialize());
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
