/*
 * Gathers the setup screen's data through serviceAdmin. A stored key is always shown, even if it
 * is wrong or expired, but its expiry date is filled in only when IsCorrectLicenseKey accepts it
 * for this organization.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>
    /// The setup screen: versions, organization, the stored licence key and, when it holds, its
    /// expiry date.
    /// </summary>
    public class SetupOnLoad
    {
        public string GetOutputSetupOnLoad(IOrganizationService serviceAdmin, IOrganizationService serviceUser, IPluginExecutionContext context)
        {
            var version = (RetrieveVersionResponse)serviceAdmin.Execute(new RetrieveVersionRequest());
            // With no stored key, the empty string skips the signature check and leaves both
            // fields empty.
            var licenseKey = Helper.GetLicenseKey(serviceAdmin) ?? string.Empty;
            var isCorrect = licenseKey.Length > 0 && new LicenseKey().IsCorrectLicenseKey(licenseKey, context.OrganizationName);
            return SimpleJson.SerializeObject(new OutputSetupOnLoad
            {
                D365IconsAndTooltipsVersion = Helper.VERSION,
                D365Version = version.Version,
                D365Organization = context.OrganizationName,
                LicenseKey = licenseKey,
                DateExpire = isCorrect ? licenseKey.Trim().Split('.')[0] : string.Empty
            });
        }
    }
}
