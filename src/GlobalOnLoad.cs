using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>
    /// Tells the screens whether the calling user may configure icons: a System Administrator or a
    /// System Customizer.
    /// </summary>
    public class GlobalOnLoad
    {
        public const string SYSTEM_CUSTOMIZER_ROLE_TEMPLATE_ID = "119F245C-3CC8-4B62-B31C-D1A046CED15D";

        public string GetOutputGlobalOnLoad(IOrganizationService serviceAdmin, IOrganizationService serviceUser)
        {
            var isSystemOrCustomizer = IsSystemOrCustomizer(serviceUser);
            return SimpleJson.SerializeObject(new OutputGlobalOnLoad { IsSystemOrCustomizer = isSystemOrCustomizer, AccessDenied = !isSystemOrCustomizer });
        }

        /// <summary>
        /// Found by role template, as Helper.IsSystemAdministrator finds the first, through
        /// serviceUser so that the roles are the calling user's.
        /// </summary>
        public static bool IsSystemOrCustomizer(IOrganizationService serviceUser)
        {
            var query = new QueryExpression("role") { ColumnSet = new ColumnSet("roleid"), TopCount = 1 };
            query.Criteria.AddCondition("roletemplateid", ConditionOperator.In, Helper.SYSTEM_ADMIN_ROLE_TEMPLATE_ID, SYSTEM_CUSTOMIZER_ROLE_TEMPLATE_ID);
            var userRoles = query.AddLink("systemuserroles", "roleid", "roleid");
            userRoles.LinkCriteria.AddCondition("systemuserid", ConditionOperator.EqualUserId);
            return serviceUser.RetrieveMultiple(query).Entities.Count > 0;
        }
    }
}
