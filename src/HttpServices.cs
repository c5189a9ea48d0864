/*
 * Serves as the single entry point for a custom action. It builds a system-context service and an
 * initiating-user service, traces the request, then dispatches on the "f" input to one handler
 * class, handing that handler the "i" JSON string. The handler's string result is placed under the
 * "o" key and copied into the action's output parameters. Registration guards in
 * ExecuteCustomAction make the plugin refuse any other message, entity, stage or mode.
 */
using Microsoft.Xrm.Sdk;
using RALDEVEL.D365IconsAndTooltips.Shared;
using System;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>
    /// https://learn.microsoft.com/en-us/dynamics365/customerengagement/on-premises/developer/send-http-post-or-get-requests-without-using-code?view=op-9-1
    /// https://learn.microsoft.com/en-us/power-automate/dataverse/http-requests#invoke-a-plug-in-orchestration-action
    /// This class is helper to do permissions management. (We do not need to worry: every function is Security Role Based)
    /// That's why I used this `CustomAction` as plugin.
    /// 
    /// serviceAdmin: Please using this service to do permissions management. So, anyone can use the services.
    /// ex:
    ///     var systemuser = serviceAdmin.Retrieve(systemuser, systemuserId, columnSet);
    ///     serviceAdmin.RetrieveMultiple(new FetchExpression(fetch));
    ///     Etc.
    ///     
    /// serviceUser: Only use this service if you want check `Security Role Based`.
    /// ex:
    ///     if (serviceUser.RetrieveMultiple(new FetchExpression(fetch)).Entities.Count == 1)
    ///     {
    ///         // Special treament, (Because we need to check this method also.)
    ///     }
    ///     else 
    ///     { 
    ///     }
    ///     
    /// You can detect a function name have to call, wherever a `InputParameters` has called `f` key. 
    /// The value of f is which function should be call.
    /// 
    /// Input Parameters: Both are required
    /// Key: f
    /// Type: System.String
    /// 
    /// Key: i
    /// Type: System.String
    /// 
    /// Output Parameters:
    /// Key: o
    /// Type: System.String
    /// </summary>
    [CrmPluginRegistration(
        "pl_HttpServices",
        "none",
        StageEnum.PostOperation,
        ExecutionModeEnum.Synchronous,
        "",
        "PL.D365IconsAndTooltips.CustomAction.HttpServices",
        1,
        IsolationModeEnum.Sandbox,
        PluginType = PluginType.CustomAction
    )]
    public class HttpServices : IPlugin
    {
        /// <summary>
        /// Runs once per action call. The class has no fields, and every service comes from the
        /// platform-supplied provider, so nothing is kept between calls.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Passing null creates a service that runs as the system user, so its calls bypass the
            // caller's security roles. The service on the next line runs as the initiating user,
            // whose roles apply.
            var serviceAdmin = serviceFactory.CreateOrganizationService(null);
            var serviceUser = serviceFactory.CreateOrganizationService(context.InitiatingUserId);
            var tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Contains is checked first so the indexer is only read when "f" exists. For
            // SaveAiConfig only a fixed message is traced, which keeps the AI settings carried in
            // the input out of the trace log.
            if (context.InputParameters.Contains("f") && Equals(context.InputParameters["f"], "SaveAiConfig"))
            {
                tracing.DebugMessage("SaveAiConfig request (AI settings omitted).");
            }
            else
            {
                // Every other request passes the whole execution context to the shared tracing
                // helper.
                tracing.DebugContext(context);
            }
            // Guid.Empty is passed as the admin id and the initiating user's id as the user id.
            // WindowOnLoad later uses that user id to name per-user storage for views that are not
            // system views.
            var response = ExecuteCustomAction(
                context, serviceFactory, serviceAdmin, serviceUser, Guid.Empty, context.InitiatingUserId, tracing
            );
            // Only keys the action already declares as outputs are written. A returned key that
            // the action lacks is dropped without error.
            foreach (var parameter in response)
            {
                if (context.OutputParameters.Contains(parameter.Key))
                {
                    context.OutputParameters[parameter.Key] = parameter.Value;
                }
            }
        }

        /// <summary>
        /// Checks the registration facts, then maps the function name to a handler and wraps its
        /// result in a one-entry collection keyed "o".
        /// </summary>
        private ParameterCollection ExecuteCustomAction(
            IPluginExecutionContext context,
            IOrganizationServiceFactory serviceFactory,
            IOrganizationService serviceAdmin,
            IOrganizationService serviceUser,
            Guid serviceAdminId,
            Guid serviceUserId,
            ITracingService tracing
        )
        {
            var parameters = new ParameterCollection();
            // Each guard throws InvalidPluginExecutionException, which the platform reports back
            // to the caller. As a result, the handlers run only for the synchronous post-operation
            // pl_HttpServices message bound to no entity ("none").
            if (context.Stage != (int)StageEnum.PostOperation)
                throw new InvalidPluginExecutionException($"Stage does not equals {StageEnum.PostOperation}");
            if (context.PrimaryEntityName != "none")
                throw new InvalidPluginExecutionException($"PrimaryEntityName does not equals none");
            if (context.MessageName != "pl_HttpServices")
                throw new InvalidPluginExecutionException("MessageName does not equals  pl_HttpServices");
            if (context.Mode != (int)ExecutionModeEnum.Synchronous)
                throw new InvalidPluginExecutionException($"Execution does not equals  {ExecutionModeEnum.Synchronous}");
            // Both values are cast to string. "i" holds the JSON payload and is not passed to
            // GetAiConfig, GlobalOnLoad, SetupOnLoad or LoadOnce.
            var functionName = (string)context.InputParameters?["f"];
            var json = (string)context.InputParameters?["i"];
            var output = string.Empty;
            // Names match exactly and case-sensitively. A null or unknown name falls to the
            // default branch and throws.
            switch (functionName)
            {
                case "AiGenerateRule":
                    output = new AiService().GetOutputAiGenerateRule(serviceAdmin, serviceUser, json);
                    break;
                case "GetAiConfig":
                    output = new AiService().GetOutputGetAiConfig(serviceAdmin, serviceUser);
                    break;
                case "SaveAiConfig":
                    output = new AiService().GetOutputSaveAiConfig(serviceAdmin, serviceUser, json);
                    break;
                case "WindowOnLoad":
                    // WindowOnLoad and Save also receive both ids, the context and the tracing
                    // service. SaveAllLayoutXml below is the only branch given the service
                    // factory.
                    output = new WindowOnLoad().GetOutputWindowOnLoad(serviceAdmin, serviceAdminId, serviceUser, serviceUserId, json, context, tracing);
                    break;
                case "Save":
                    output = new Save().GetOutputSave(serviceAdmin, serviceAdminId, serviceUser, serviceUserId, json, context, tracing);
                    break;
                case "GlobalOnLoad":
                    output = new GlobalOnLoad().GetOutputGlobalOnLoad(serviceAdmin, serviceUser);
                    break;
                case "PublishXml":
                    output = new PublishXml().GetOutputPublishXml(serviceAdmin, serviceUser, json);
                    break;
                case "SetupOnLoad":
                    output = new SetupOnLoad().GetOutputSetupOnLoad(serviceAdmin, serviceUser, context);
                    break;
                case "LicenseKey":
                    // LicenseKey is given the organization name from the context along with the
                    // JSON.
                    output = new LicenseKey().GetOutputLicenseKey(serviceAdmin, serviceUser, json, context.OrganizationName);
                    break;
                case "LoadOnce":
                    output = new LoadOnce().GetOutputLoadOnce(serviceAdmin, serviceUser, context);
                    break;
                case "LoadView":
                    output = new LoadView().GetOutputLoadView(serviceAdmin, serviceUser, json);
                    break;
                case "SaveAllLayoutXml":
                    output = new Save().GetOutputSetupForceSaveAll(serviceFactory, serviceAdmin, serviceAdminId, serviceUser, serviceUserId, json, context, tracing);
                    break;
                case "LoadEntities":
                    output = new LoadView().GetOutputLoadEntities(serviceAdmin, serviceUser, json);
                    break;
                case "RemoveActiveLayer":
                    output = new ActiveLayer().Remove(serviceAdmin, serviceUser, json);
                    break;
                default:
                    throw new InvalidPluginExecutionException("NOT FOUND the function name: " + functionName);
            }
            parameters.Add(new System.Collections.Generic.KeyValuePair<string, object>("o", output));
            return parameters;
        }
    }
}
