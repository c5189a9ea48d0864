/*
 * Saves per-view icon and tooltip settings for one table and regenerates the matching scripts. A
 * save merges the caller's JSON into an XML data web resource, generates a JavaScript web resource
 * from the merged views, and points the selected view's layout cells at functions in that script.
 * Data-driven steps run first and writes come last, so most input errors stop the save before
 * anything is written. A second public entry point finds every stored data resource, regenerates
 * its script and reports the result for each one. The Views field is filled by a save and then
 * read while building the layout, so that order must hold.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>
    /// Holds per-call state in properties, so one instance should serve one request at a time.
    /// </summary>
    public class Save
    {
        /// <summary>
        /// Merged view configurations ordered by ViewNumber; set in GetOutputSave before
        /// PrepareLayoutXml reads it.
        /// </summary>
        private List<ViewV2> Views { get; set; }
        /// <summary>
        /// Passed to the script generator; refreshed at the start of each public entry point.
        /// </summary>
        private bool IsLicensed { get; set; }

        #region Save
        /// <summary>
        /// Returns the serialized OutputSave with status "ok" and both web resource ids; every
        /// failure surfaces as an InvalidPluginExecutionException.
        /// </summary>
        public string GetOutputSave(IOrganizationService serviceAdmin, Guid serviceAdminId, IOrganizationService serviceUser, Guid serviceUserId, string json, IPluginExecutionContext context, ITracingService tracing)
        {
            var input = SimpleJson.DeserializeObject<InputSave>(json);
            // Runs under the caller's service, so a view the user cannot read fails here before
            // any write.
            var target = ValidateSaveTarget(serviceUser, serviceUserId, input);

            var output = new OutputSave();
            output.Status = "ok";
            IsLicensed = Helper.GetIsLicensed(context, serviceAdmin, serviceUser);

            // Resource names are per user for personal views (userquery) and shared for system
            // views (savedquery).
            var userGuid = GetUserGuid(serviceUserId, input);
            var dataName = string.Format(Helper.WEB_RESOURCE_XML, userGuid, input.EntityName);
            var scriptName = string.Format(Helper.WEB_RESOURCE_JS, userGuid, input.EntityName);

            // Lookups use the admin service; a null result means the resource is created later
            // rather than updated.
            var webResourceData = FindSaveResource(serviceAdmin, dataName);
            var webResourceScript = FindSaveResource(serviceAdmin, scriptName);

            // The second argument makes decoding throw on invalid UTF-8 bytes instead of silently
            // replacing them.
            var encoding = new UTF8Encoding(false, true);
            // An absent data resource is treated as an empty list, so the first save merges into
            // "[]".
            var oldData = webResourceData == null ? "[]" : encoding.GetString(Convert.FromBase64String(webResourceData.GetAttributeValue<string>("content")));

            var mergedData = ViewConfigurationCodec.Merge(oldData, input.Json, input, serviceUserId);
            // Re-reading the merged text makes the generated script and the layout update use the
            // same views.
            Views = ViewConfigurationCodec.ReadResource(mergedData).OrderBy(x => x.ViewNumber).ToList();

            var scriptCode = JavascriptCode.Generator(serviceAdmin, serviceUser, Views, input.EntityName, tracing, input.KEY1, input.KEY2, serviceUserId, IsLicensed);

            // Build the selected-view layout update before writing anything. Any validation failure must not leave a
            // newly saved web resource that is not attached to a saved view.
            var viewEntity = PrepareLayoutXml(serviceUserId, input, target);

            // Both payloads are base64 because web resource content is stored that way; the same
            // strict encoder is reused.
            var dataXml = Convert.ToBase64String(encoding.GetBytes(mergedData));
            var scriptXml = Convert.ToBase64String(encoding.GetBytes(scriptCode));

            // Tracks which write is running so the error message names the point where a partial
            // save stopped.
            var currentStep = "solution setup";
            try
            {
                // Runs before the resource writes so that newly created web resources can be added
                // to the data solution.
                Helper.CreateD365IconsAndTooltipsDataSolution(serviceAdmin, serviceUser);

                currentStep = "data resource " + dataName;
                // Type 3 is a JScript web resource.
                output.WebResourceIdData = SaveResource(serviceAdmin, serviceUser, webResourceData, dataName, (int)Helper.WebResource.Xml, dataXml);

                currentStep = "JavaScript resource " + scriptName;
                // Written before the view update, so the layout never refers to a script that was
                // not saved.
                output.WebResourceIdIcon = SaveResource(serviceAdmin, serviceUser, webResourceScript, scriptName, 3, scriptXml);

                currentStep = "view layout " + input.ViewId;
                serviceUser.Update(viewEntity);

                currentStep = "solution cleanup";
                // Runs after all writes; a failure here is still reported, even though every
                // resource and the view are already saved.
                RemoveEntityFromSolution(serviceAdmin, serviceUser, input.EntityName);
            }
            catch (Exception ex)
            {
                // Wraps any step failure with the step name and both resource names, keeping the
                // original as the inner exception.
                throw new InvalidPluginExecutionException("Save failed during " + currentStep + ". Some changes may already have been written. Inspect data resource '" + dataName + "', JavaScript resource '" + scriptName + "' and the view before retrying. " + ex.Message, ex);
            }

            return SimpleJson.SerializeObject(output);
        }

        /// <summary>
        /// Removes the entity components from the data solution
        /// </summary>
        /// <param name="serviceAdmin">IOrganizationService for admin systemuser</param>
        /// <param name="serviceUser">IOrganizationService for current systemuser</param>
        /// <param name="entityName">the logical name of the entity</param>
        private void RemoveEntityFromSolution(IOrganizationService serviceAdmin, IOrganizationService serviceUser, string entityName)
        {
            // Component type 1 is an entity (table) in Dataverse solution components.
            var parameters = new { componenttype = "1", uniquename = "D365IconsAndTooltipsData" };
            var fetchXml = $@"
<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
  <entity name='solutioncomponent'>
    <attribute name='objectid' />
    <filter>
      <condition attribute='componenttype' operator='eq' value='{parameters.componenttype}'/>
    </filter>
    <link-entity name='solution' from='solutionid' to='solutionid'>
      <filter>
        <condition attribute='uniquename' operator='eq' value='{parameters.uniquename}'/>
      </filter>
    </link-entity>
  </entity>
</fetch>";
            // Finds every table component in the solution identified by the unique name in the
            // filter.
            var records = serviceAdmin.RetrieveMultiple(new FetchExpression(fetchXml));
            foreach (var item in records.Entities)
            {
                var removeRequest = new RemoveSolutionComponentRequest
                {
                    ComponentId = item.GetAttributeValue<Guid>("objectid"),
                    ComponentType = 1,
                    SolutionUniqueName = Helper.SOLUTION_DATA_LOGICAL_NAME
                };
                // Each matching component is removed in turn; a failing request stops the loop and
                // propagates.
                serviceAdmin.Execute(removeRequest);
            }
        }

        /// <summary>
        /// Maps a column path to a JavaScript identifier fragment, e.g. "primarycontactid.fullname"
        /// becomes "primarycontactid_fullname".
        /// </summary>
        private string SafeJsName(string column)
        {
            return column.Replace(".", "_");
        }

        /// <summary>
        /// Checks that the submitted view exists, belongs to the requested table and that its
        /// enabled columns can be wired up, then returns the retrieved view record.
        /// </summary>
        private Entity ValidateSaveTarget(IOrganizationService serviceUser, Guid serviceUserId, InputSave input)
        {
            // Merging into an empty list yields just the submitted configuration; First throws if
            // it contains no view.
            var view = ViewConfigurationCodec.ReadResource(ViewConfigurationCodec.Merge("[]", input.Json, input, serviceUserId)).First();
            var query = new QueryByAttribute
            {
                EntityName = view.ViewType,
                ColumnSet = new ColumnSet("layoutxml", "fetchxml")
            };
            // The id attribute is derived from the view type, e.g. "savedquery" becomes
            // "savedqueryid".
            query.Attributes.Add(view.ViewType + "id");
            query.Values.Add(view.ViewId);
            var records = serviceUser.RetrieveMultiple(query);
            // Zero matches covers both a deleted view and one the caller cannot read.
            if (records.Entities.Count != 1)
            {
                throw new InvalidPluginExecutionException("The selected view was not found or is not accessible. Reload and try again.");
            }

            var selected = records.Entities[0];
            var fetchXml = XDocument.Parse(selected.GetAttributeValue<string>("fetchxml"));
            var fetchedEntity = fetchXml.Root?.Element("entity")?.Attribute("name")?.Value;
            // Compared case-insensitively against the entity name in the view's fetch XML.
            if (!string.Equals(fetchedEntity, view.EntityName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidPluginExecutionException("The selected view does not belong to the requested table.");
            }

            // Collects the names of every grid cell in the layout; cells without a name are
            // ignored.
            var layoutColumns = new HashSet<string>(XDocument.Parse(selected.GetAttributeValue<string>("layoutxml")).Descendants("grid").Descendants("row").Elements("cell").Select(cell => (string)cell.Attribute("name")).Where(name => name != null), StringComparer.Ordinal);
            var enabledFunctions = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in view.Rows.Where(row => row.Use))
            {
                if (!layoutColumns.Contains(row.Column))
                {
                    throw new InvalidPluginExecutionException("The enabled column '" + row.Column + "' is not present in the view layout. Reload and try again.");
                }
                // Two enabled columns such as "a.b" and "a_b" both map to "a_b" and would produce
                // the same function name, so the second is rejected.
                if (!enabledFunctions.Add(SafeJsName(row.Column)))
                {
                    throw new InvalidPluginExecutionException("Enabled columns produce a duplicate callback: '" + row.Column + "'.");
                }
            }
            return selected;
        }

        private Entity PrepareLayoutXml(Guid serviceUserId, InputSave input, Entity target)
        {
            // The view id is normalised to uppercase dashed form so it matches the ViewId strings
            // stored in the merged data.
            var view = Views.FirstOrDefault(x => x.ViewId == Guid.Parse(input.ViewId).ToString("D").ToUpper());
            if (view == null)
            {
                throw new InvalidPluginExecutionException("The saved view configuration was not found.");
            }

            // System views use an empty user segment in function names; personal views use the
            // owner's id without dashes.
            var guidUser = input.ViewType == "userquery" ? FormatGuid(Guid.Parse(view.OwnerId)) : string.Empty;
            var layoutXml = target.GetAttributeValue<string>("layoutxml");
            var fetchXml = target.GetAttributeValue<string>("fetchxml");

            // Cells store script references with the "$webresource:" prefix, so comparisons below
            // use the same form.
            var webResourceName = "$webresource:" + string.Format(Helper.WEB_RESOURCE_JS, GetUserGuid(serviceUserId, input), input.EntityName);

            var xml = XDocument.Parse(layoutXml);
            // ToList snapshots the matching cells before their attributes are removed inside the
            // loop.
            foreach (var cell in xml.Descendants("grid").Descendants("row").Elements("cell").Where(x => x?.Attribute("imageproviderwebresource")?.Value == webResourceName).ToList())
            {
                // Only bindings created by this code for this table and user prefix are cleared;
                // cells bound to other scripts keep their attributes.
                if (cell?.Attribute("imageproviderfunctionname")?.Value.StartsWith("_d365icons_" + input.EntityName + "_" + guidUser + "._") == true)
                {
                    cell?.Attribute("imageproviderfunctionname")?.Remove();
                    cell?.Attribute("imageproviderwebresource")?.Remove();
                }
            }

            // Disabled rows are skipped after the clearing pass, which leaves their cells without
            // an icon binding.
            for (var i = 0; i < view.Rows.Count; i++)
            {
                var cell = xml.Descendants("grid").Descendants("row").Elements("cell").FirstOrDefault(x => x?.Attribute("name")?.Value == view.Rows[i].Column);
                if (!view.Rows[i].Use)
                {
                    continue;
                }
                if (cell == null)
                {
                    throw new InvalidPluginExecutionException("The enabled column is no longer present in the view layout: " + view.Rows[i].Column);
                }
                // Example: table "account", view number 2 and column "parentaccountid.name" give a
                // name of the form "_d365icons_account_{user}._2_{viewid}_parentaccountid_name".
                cell.SetAttributeValue("imageproviderfunctionname", string.Format("_d365icons_{0}_{1}._{2}_{3}_{4}", input.EntityName, guidUser, view.ViewNumber, FormatGuid(Guid.Parse(input.ViewId)), SafeJsName(view.Rows[i].Column)));
                cell.SetAttributeValue("imageproviderwebresource", webResourceName);
            }

            // The update record carries only the id, layout and fetch XML, so other view columns
            // are left unchanged.
            var viewEntity = new Entity(input.ViewType)
            {
                [input.ViewType + "id"] = target.Id
            };

            // Attribute forms with empty values left in the serialized layout, with or without
            // spaces around "=", are stripped as text.
            var layoutXmlString = xml.ToString(SaveOptions.DisableFormatting);
            layoutXmlString = layoutXmlString.Replace("imageproviderfunctionname=\"\"", string.Empty);
            layoutXmlString = layoutXmlString.Replace("imageproviderfunctionname = \"\"", string.Empty);
            layoutXmlString = layoutXmlString.Replace("imageproviderwebresource=\"$webresource:\"", string.Empty);
            layoutXmlString = layoutXmlString.Replace("imageproviderwebresource = \"$webresource:\"", string.Empty);
            viewEntity["layoutxml"] = layoutXmlString;
            // Fetch XML is written back exactly as retrieved.
            viewEntity["fetchxml"] = fetchXml;
            return viewEntity;
        }

        /// <summary>
        /// Exact-name lookup returning null when absent and throwing when the name is ambiguous.
        /// </summary>
        private Entity FindSaveResource(IOrganizationService serviceAdmin, string name)
        {
            var query = new QueryByAttribute
            {
                EntityName = "webresource",
                ColumnSet = new ColumnSet("content")
            };
            query.Attributes.AddRange("name");
            query.Values.AddRange(name);
            var records = serviceAdmin.RetrieveMultiple(query);
            // More than one match would make the update target unclear, so the save stops before
            // writing.
            if (records.Entities.Count > 1)
            {
                throw new InvalidPluginExecutionException("More than one web resource has the name '" + name + "'.");
            }
            return records.Entities.FirstOrDefault();
        }

        /// <summary>
        /// Creates the resource when none exists, otherwise replaces only its content; returns the
        /// id as a string.
        /// </summary>
        private string SaveResource(IOrganizationService serviceAdmin, IOrganizationService serviceUser, Entity existing, string name, int type, string content)
        {
            Guid id;
            if (existing == null)
            {
                var resource = new Entity("webresource");
                resource["name"] = name;
                resource["displayname"] = name;
                resource["webresourcetype"] = new OptionSetValue(type);
                resource["content"] = content;
                id = serviceAdmin.Create(resource);
                // Only newly created resources are added to the solution; updates keep their
                // existing membership.
                Helper.AddWebResourceToSolution(serviceAdmin, serviceUser, id);
            }
            else
            {
                id = existing.Id;
                var resource = new Entity("webresource", id);
                resource["content"] = content;
                serviceAdmin.Update(resource);
            }
            return id.ToString();
        }

        /// <summary>
        /// System views share one name segment built from Guid.Empty; personal views use the
        /// caller's id.
        /// </summary>
        private string GetUserGuid(Guid serviceUserId, InputSave input)
        {
            return input.ViewType == "savedquery" ? FormatGuid(Guid.Empty) : FormatGuid(serviceUserId);
        }

        /// <summary>
        /// Uppercase, dashed format with the dashes removed, giving 32 hexadecimal characters.
        /// </summary>
        private string FormatGuid(Guid guid)
        {
            return guid.ToString("D").ToUpper().Replace("-", string.Empty);
        }
        #endregion Save

        #region Force Re-Save All
        /// <summary>
        /// Regenerates the script for every stored data resource without touching view layouts and
        /// returns a per-resource status list.
        /// </summary>
        public string GetOutputSetupForceSaveAll(IOrganizationServiceFactory serviceFactory, IOrganizationService serviceAdmin, Guid serviceAdminId, IOrganizationService serviceUser, Guid serviceUserId, string json, IPluginExecutionContext context, ITracingService tracing)
        {
            IsLicensed = Helper.GetIsLicensed(context, serviceAdmin, serviceUser);

            var input = SimpleJson.DeserializeObject<InputForceSaveAll>(json);

            var output = new OutputForceSaveAll { Status = "ok" };

            // Type 4 is an XML web resource; both name patterns must match, limiting results to
            // data files under the product folder.
            var parameters = new { webresourcetype = "4", name = @"%data.xml", name2 = @"pl_/d365icons/%" };
            var fetchXml = $@"
<fetch>
  <entity name='webresource'>
    <attribute name='content' />
    <attribute name='name' />
    <filter>
      <condition attribute='webresourcetype' operator='eq' value='{parameters.webresourcetype}'/>
      <condition attribute='name' operator='like' value='{parameters.name}'/>
      <condition attribute='name' operator='like' value='{parameters.name2}'/>
    </filter>
  </entity>
</fetch>";
            var records = serviceAdmin.RetrieveMultiple(new FetchExpression(fetchXml));
            // After the first exception, every later resource is recorded as not processed instead
            // of being attempted.
            var blocked = false;
            foreach (var item in records.Entities)
            {
                var dataName = item.GetAttributeValue<string>("name");
                var result = new ForceSaveResourceResult { DataResource = dataName };
                output.Resources.Add(result);

                if (blocked)
                {
                    result.Status = "not_processed";
                    result.Message = "Not processed because a previous resource failed.";
                    continue;
                }

                try
                {
                    // Decoded with the default UTF-8 encoding, which replaces invalid bytes rather
                    // than throwing.
                    var xml = Encoding.UTF8.GetString(Convert.FromBase64String(item.GetAttributeValue<string>("content")));
                    // "pl_/d365icons/{user}/{table}/data.xml" splits so that nameParts[2] is the
                    // user segment and nameParts[3] the table.
                    var nameParts = dataName.Split("/".ToCharArray());
                    var views = ViewConfigurationCodec.ReadResource(xml).OrderBy(x => x.ViewNumber).ToList();
                    // Code is generated as the first view's owner when a factory is available; an
                    // empty view list throws here and marks the resource failed.
                    var serviceViewOwner = serviceFactory == null ? serviceUser : serviceFactory.CreateOrganizationService(Guid.Parse(views[0].OwnerId));
                    var allCode = JavascriptCode.Generator(serviceAdmin, serviceViewOwner, views, nameParts[3], tracing, input?.KEY1, input?.KEY2, Guid.Parse(views[0].OwnerId), IsLicensed);
                    result.ScriptResource = string.Format(Helper.WEB_RESOURCE_JS, nameParts[2], nameParts[3]);

                    var jsGuid = GetWebResource(serviceAdmin, result.ScriptResource);
                    // A missing script sets the overall status to "fail" but does not block later
                    // resources.
                    if (jsGuid == Guid.Empty)
                    {
                        result.Status = "missing";
                        result.Message = "JavaScript web resource is missing. Restore or recreate it before retrying Force Re-Saving.";
                        output.Status = "fail";
                        continue;
                    }

                    var jsEntity = new Entity("webresource", jsGuid);
                    jsEntity["content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(allCode));
                    serviceAdmin.Update(jsEntity);
                    result.Status = "updated";
                }
                catch (Exception ex)
                {
                    result.Status = "failed";
                    result.Message = ex.Message;
                    output.Status = "fail";
                    // Stops processing of any further resources; results already recorded stay in
                    // the output.
                    blocked = true;
                }
            }

            return SimpleJson.SerializeObject(output);
        }

        private Guid GetWebResource(IOrganizationService serviceAdmin, string scriptName)
        {
            // Escaping keeps quotes and angle brackets in the name from breaking the fetch XML
            // attribute; type 3 is JScript.
            var parameters = new { webresourcetype = "3", name = SecurityElement.Escape(scriptName) };
            var fetchXml = $@"
<fetch>
  <entity name='webresource'>
    <attribute name='webresourceid' />
    <filter>
      <condition attribute='webresourcetype' operator='eq' value='{parameters.webresourcetype}'/>
      <condition attribute='name' operator='eq' value='{parameters.name}'/>
    </filter>
  </entity>
</fetch>";
            var records = serviceAdmin.RetrieveMultiple(new FetchExpression(fetchXml));
            // Returns Guid.Empty when nothing matches, which the caller treats as a missing
            // script; with several matches the first is used.
            return records.Entities.Count == 0 ? Guid.Empty : records.Entities[0].Id;
        }
        #endregion Force Re-Save All
    }
}
