/// <summary>
/// The licensing service: validates a licence name and key, or answers null for a key it refuses.
/// </summary>
internal interface IServiceStore
{
    LicenseValidation GetLicense(string key, string secret);
}
