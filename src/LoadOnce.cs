using Microsoft.Xrm.Sdk;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>
    /// The licence status that scripts generated while unlicensed ask once per page.
    /// </summary>
    public class LoadOnce
    {
        public string GetOutputLoadOnce(IOrganizationService serviceAdmin, IOrganizationService serviceUser, IPluginExecutionContext context)
        {
            return SimpleJson.SerializeObject(new OutputLoadOnce { Status = Helper.GetIsLicensed(context, serviceAdmin, serviceUser) ? "ok" : "fail" });
        }
    }
}
