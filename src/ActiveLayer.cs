using Microsoft.Xrm.Sdk;
using System;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>
    /// Drops the active (unmanaged) layer of a managed system view, so that the latest managed
    /// version shows.
    /// </summary>
    public class ActiveLayer
    {
        public string Remove(IOrganizationService serviceAdmin, IOrganizationService serviceUser, string json)
        {
            var input = SimpleJson.DeserializeObject<InputRemoveActiveLayer>(json);
            var layers = Helper.GetLayers(serviceAdmin, input.ViewId);
            if (!Helper.IsViewHaveActiveLayer(layers))
            {
                return SimpleJson.SerializeObject(new OutputRemoveActiveLayer { Status = "fail" });
            }
            // The SDK has no typed request for this message.
            var request = new OrganizationRequest("RemoveActiveCustomizations");
            request["SolutionComponentName"] = "SavedQuery";
            request["ComponentId"] = Guid.Parse(input.ViewId);
            serviceUser.Execute(request);
            return SimpleJson.SerializeObject(new OutputRemoveActiveLayer { Status = "ok" });
        }
    }
}
