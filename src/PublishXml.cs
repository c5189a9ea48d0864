/*
 * Publishes up to two web resources and one entity through the administrator service, as directed
 * by a JSON request.
 */
using Microsoft.Xrm.Sdk;

using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using System.Net.Http.Headers;
using System.Net.Http;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Microsoft.Xrm.Sdk.Metadata;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    public class PublishXml
    {
        /// <summary>
        /// Each non-null value triggers its own PublishXmlRequest, in the order Value1, Value2,
        /// Value3. Value1 and Value2 go inside webresource elements and Value3 inside an entity
        /// element, inserted as given. If an Execute call throws, the later publishes do not run
        /// and no reply is returned; otherwise the reply is always Status ok.
        /// </summary>
        public string GetOutputPublishXml(IOrganizationService serviceAdmin, IOrganizationService serviceUser, string json)
        {
            InputPublishXml inputPublishXml = SimpleJson.DeserializeObject<InputPublishXml>(json);

            if (inputPublishXml.Value1 != null)
            {
                PublishXmlRequest publishXml = new PublishXmlRequest
                {
                    ParameterXml = "<importexportxml><webresources><webresource>" + inputPublishXml.Value1 + "</webresource></webresources></importexportxml>"
                };
                serviceAdmin.Execute(publishXml);
            }
            if (inputPublishXml.Value2 != null)
            {
                PublishXmlRequest publishXml = new PublishXmlRequest
                {
                    ParameterXml = "<importexportxml><webresources><webresource>" + inputPublishXml.Value2 + "</webresource></webresources></importexportxml>"
                };
                serviceAdmin.Execute(publishXml);
            }
            if (inputPublishXml.Value3 != null)
            {
                PublishXmlRequest publishXml = new PublishXmlRequest
                {
                    ParameterXml = "<importexportxml><entities><entity>" + inputPublishXml.Value3 + "</entity></entities></importexportxml>"
                };
                serviceAdmin.Execute(publishXml);
            }

            return SimpleJson.SerializeObject(new OutputPublishXml { Status = "ok" });
        }
    }
}
