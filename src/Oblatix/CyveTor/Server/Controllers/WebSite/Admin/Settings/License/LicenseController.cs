/*
 * Admin endpoints for reading, checking and saving the product license, each gated on the
 * EditSettings permission. Get maps the stored license from the license reader to a view model.
 * Check tries a candidate name and key against the license data provider without saving anything.
 * Post stores an empty trial key or a created key through the license writer. A caller without the
 * permission gets null from Get and an all-null result from Check, and Post throws from
 * AssertAuthorized.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly IServiceStore _licenseDataProvider;
        private readonly LicenseInfoProvider _licenseReader;
        private readonly LicenseWriter _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        /// <summary>
        /// The three collaborators come from the service provider here, so a missing registration
        /// fails while the controller is built, before any action runs.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<IServiceStore>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseInfoProvider>();
            _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel Get()
        {
            // A caller without the permission gets null, the same response as when no license is
            // stored.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings) == false)
                return null;

            var storedLicense = _licenseReader.GetLicense();
            if (storedLicense == null)
                return null;

            // A source kind of None is reported as a trial, and only the quantity is sent; name,
            // key, date and hash stay null.
            if (storedLicense.Source.Kind == LicenseType.None)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = storedLicense.Options.Sequence,
                };
            }
            else
            {
                return new LicenseViewModel
                {
                    LicenseType = "license",
                    LicenseName = storedLicense.Source.Key,
                    LicenseKey = storedLicense.Source.Secret,
                    FreeUpgradeExpirationDate = storedLicense.Options.Date?.ToDateTime(TimeOnly.MinValue),
                    Quantity = storedLicense.Options.Sequence,
                    LicenseKeyHash = storedLicense.Options.Label,
                };
            }
        }

        [Authorize]
        [HttpGet("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings) == false)
                return LicenseCheckResult.Null;

            try
            {
                // Null inputs stay null and surrounding whitespace is trimmed before the lookup.
                var licenseData = _licenseDataProvider.GetLicense(licenseName?.Trim(), licenseKey?.Trim());
                // No licence data means the name and key were refused.
                if (licenseData == null)
                    return LicenseCheckResult.InvalidLicenseKey;
                // A refused key reports Invalid before the enabled flag is read, so only an
                // enabled license reaches the success result, whose error message is null.
                if (!licenseData.IsEnabled)
                    return LicenseCheckResult.Expired;

                return new LicenseCheckResult(null, licenseData.Date?.ToDateTime(TimeOnly.MinValue), licenseData.Sequence);
            }
            catch (SHA1EncryptionNotSupportedException)
            {
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            // Only these two literal values act; any other LicenseType, including null, stores
            // nothing and the request still ends without error.
            switch (viewModel.LicenseType)
            {
                case "trial":
                    {
                        var license = LicenseKey.Empty;
                        await _licenseWriter.StoreLicenseKeyAsync(license, cancellationToken).ConfigureAwait(false);

                        break;
                    }
                case "license":
                    {
                        var license = LicenseKey.Create
                        (
                            viewModel.LicenseName,
                            viewModel.LicenseKey
                        );
                        await _licenseWriter.StoreLicenseKeyAsync(license, cancellationToken).ConfigureAwait(false);

                        break;
                    }
            }
        }
    }

    /// <summary>
    /// ErrorMessage holds a short code (Invalid, Expired or SHA1NotSupported) on failure and null
    /// on success, when the date and quantity are filled; Null has every field null.
    /// </summary>
    public class LicenseCheckResult
    {
        public string ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }

        public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
        public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
        public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
        public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);

        public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }
    }

    public class LicenseViewModel
    {
        /// <summary>
        /// Holds either trial or license, the same two values that Post accepts.
        /// </summary>
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
        public string LicenseKeyHash { get; set; }
    }

    public class LicensePostViewModel
    {
        public string LicenseType { get; set; }

        public string LicenseName { get; set; }

        public string LicenseKey { get; set; }
    }
}
