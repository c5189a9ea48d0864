using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;
using System.Security;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>
    /// Lists the views of a table, and the tables that have views, as option HTML for the pickers;
    /// names are escaped so they cannot end an attribute or add markup.
    /// </summary>
    public class LoadView
    {
        /// <summary>
        /// The list views (querytype 0) of the table that the caller can read. With Permission
        /// "Write" only those the caller may change stay: system views for a System Administrator
        /// or Customizer, personal views the caller owns.
        /// </summary>
        public string GetOutputLoadView(IOrganizationService serviceAdmin, IOrganizationService serviceUser, string json)
        {
            var input = SimpleJson.DeserializeObject<InputLoadView>(json);
            var options = string.Empty;
            if (input.ViewType == "savedquery" || input.ViewType == "userquery")
            {
                var query = new QueryExpression(input.ViewType) { ColumnSet = new ColumnSet("name") };
                query.Criteria.AddCondition("returnedtypecode", ConditionOperator.Equal, input.EntityName);
                query.Criteria.AddCondition("querytype", ConditionOperator.Equal, 0);
                query.AddOrder("name", OrderType.Ascending);
                if (input.Permission == "Write" && input.ViewType == "userquery")
                {
                    query.Criteria.AddCondition("ownerid", ConditionOperator.EqualUserId);
                }
                if (input.Permission != "Write" || input.ViewType == "userquery" || GlobalOnLoad.IsSystemOrCustomizer(serviceUser))
                {
                    var views = serviceUser.RetrieveMultiple(query).Entities;
                    options = string.Join(string.Empty, views.Select(v => "<option value='" + v.Id + "' title='" + SecurityElement.Escape(v.GetAttributeValue<string>("name")) + "'>" + SecurityElement.Escape(v.GetAttributeValue<string>("name")) + "</option>").ToArray());
                }
            }
            return SimpleJson.SerializeObject(new OutputLoadView { HtmlOptions = options });
        }

        /// <summary>
        /// The tables that have list views (IsValidForAdvancedFind), sorted by display name.
        /// </summary>
        public string GetOutputLoadEntities(IOrganizationService serviceAdmin, IOrganizationService serviceUser, string json)
        {
            var response = (RetrieveAllEntitiesResponse)serviceAdmin.Execute(new RetrieveAllEntitiesRequest { EntityFilters = EntityFilters.Entity, RetrieveAsIfPublished = false });
            var entities = response.EntityMetadata
                .Where(e => e.IsValidForAdvancedFind == true)
                .Select(e => new { e.LogicalName, DisplayName = e.DisplayName?.UserLocalizedLabel?.Label ?? e.LogicalName })
                .OrderBy(e => e.DisplayName);
            var options = string.Join(string.Empty, entities.Select(e => "<option value='" + e.LogicalName + "' title='" + SecurityElement.Escape(e.DisplayName) + "'>" + SecurityElement.Escape(e.DisplayName) + "</option>").ToArray());
            return SimpleJson.SerializeObject(new OutputLoadView { HtmlOptions = options });
        }
    }
}
