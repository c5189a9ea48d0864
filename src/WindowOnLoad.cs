/*
 * Builds the JSON object that a view editor page loads for one view. That object holds the view's
 * columns and option-set choices as HTML option markup, the saved icon rules, the available icon
 * collections, a warning about managed layers, and two flags. Input arrives as JSON with the
 * entity name, view id and view type. View fields come from Helper, and option-set fields are
 * derived from those view fields. Saved rules are read from a per-owner, per-entity web resource;
 * when none match, they are rebuilt from a legacy shared XML resource and written in the newer
 * format. The saved-rule string feeds both the output Json and the layer check.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using RALDEVEL.D365IconsAndTooltips.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    public class WindowOnLoad
    {
        /// <summary>
        /// Name of the older single web resource that holds rules for every view as XML; only
        /// GetColumns reads it.
        /// </summary>
        private const string WEB_RESOURCE_DATA = "pl_/data/data.xml";

        public string GetOutputWindowOnLoad(
            IOrganizationService serviceAdmin,
            Guid serviceAdminId,
            IOrganizationService serviceUser, 
            Guid serviceUserId,
            string json,
            IPluginExecutionContext context, ITracingService tracing
        )
        {
            // Only the EntityName, ViewId and ViewType properties of the input are used in this
            // class.
            var input = SimpleJson.DeserializeObject<InputWindowOnLoad>(json);

            var viewFields = Helper.GetViewFields(
                serviceAdmin,
                serviceUser,
                input.EntityName,
                input.ViewId,
                input.ViewType
            );
            var optionSetFields = Helper.GetOptionSetFields(
                serviceAdmin,
                serviceUser,
                viewFields
            );
            // Read once into a local because the same string becomes the Json property and also
            // decides whether GetManagedViewMessage returns its warning.
            var savedRules = GetJson(serviceAdmin, serviceAdminId, serviceUser, serviceUserId, input);
            return SimpleJson.SerializeObject(
                new OutputWindowOnLoad
                {
                    HtmlSelectViewFields = GetHtmlSelectViewFields(viewFields),
                    HtmlSelectOptionSetFields = GetHtmlSelectOptionSetFields(optionSetFields),
                    IconCollections = GetIconCollections(serviceAdmin, serviceUser),
                    Json = savedRules,
                    ManagedViewMessage = GetManagedViewMessage(serviceAdmin, input, savedRules),
                    IsSystemAdmin = Helper.IsSystemAdministrator(serviceUser),
                    IsAiConfigured = Helper.IsAiConfigured(serviceAdmin)
                }
            );
        }

        /// <summary>
        /// Treats the first returned layer as the active layer and the second as the one beneath
        /// it. Their layout XML is compared after RemoveImageProviderAttributes has run on both.
        /// The warning is returned only when there is an active layer, there are at least two
        /// layers, saved rules exist and the two layouts still differ; otherwise the result is
        /// empty.
        /// </summary>
        private string GetManagedViewMessage(IOrganizationService serviceAdmin, InputWindowOnLoad input, string json)
        {
            var layers = Helper.GetLayers(serviceAdmin, input.ViewId);
            if (Helper.IsViewHaveActiveLayer(layers) && layers.Count >= 2)
            {
                var activeLayerXml = Helper.GetLayoutXmlFromJson(layers[0].GetAttributeValue<string>("msdyn_componentjson"));
                activeLayerXml = Helper.RemoveImageProviderAttributes(activeLayerXml);
                var latestXml = Helper.GetLayoutXmlFromJson(layers[1].GetAttributeValue<string>("msdyn_componentjson"));
                latestXml = Helper.RemoveImageProviderAttributes(latestXml);
                if (!string.IsNullOrWhiteSpace(json) && activeLayerXml != latestXml)
                {
                    return $"This managed view has been updated by a recent solution import. To see these changes, please use the 'Remove Layer' function to get the latest managed view version. If you are sure your view is up-to-date, please ignore this message.";
                }
            }
            return string.Empty;
        }

        private string GetUserGuid(Guid serviceUserId, InputWindowOnLoad input)
        {
            // System views (savedquery) are stored under Guid.Empty so every user reads the same
            // resource. Any other view type is stored under the caller's id.
            if (input.ViewType == "savedquery")
            {
                return FormatUserGuid(Guid.Empty);
            }
            else
            {
                return FormatUserGuid(serviceUserId);
            }
        }

        private string FormatUserGuid(Guid guid)
        {
            // Format "D" gives the hyphenated form, which is upper-cased and stripped of hyphens.
            // For example, 3f2504e0-4f89-11d3-9a0c-0305e82c3301 becomes
            // 3F2504E04F8911D39A0C0305E82C3301.
            return guid.ToString("D").ToUpper().Replace("-", string.Empty);
        }

        /// <summary>
        /// Looks up the web resource whose name is Helper.WEB_RESOURCE_XML filled with the owner
        /// guid and entity name. It decodes that resource into views and returns the one whose id
        /// matches. Zero or several matching resources, or no matching view, fall back to
        /// LoadOldData.
        /// </summary>
        private string GetJson(IOrganizationService serviceAdmin, Guid serviceAdminId, IOrganizationService serviceUser, Guid serviceUserId, InputWindowOnLoad input)
        {
            var query = new QueryByAttribute("webresource")
            {
                ColumnSet = new ColumnSet("content")
            };
            query.Attributes.AddRange("name");
            query.Values.AddRange(string.Format(Helper.WEB_RESOURCE_XML, GetUserGuid(serviceUserId, input), input.EntityName));
            // The lookup uses the system-context service, so the caller's read rights on web
            // resources do not affect it.
            var records = serviceAdmin.RetrieveMultiple(query);
            if (records.Entities.Count != 1)
            {
                return LoadOldData(serviceAdmin, serviceAdminId, serviceUser, serviceUserId, input);
            }
            var entity = records.Entities[0];
            // The content column holds Base64. It is decoded to bytes and read as UTF-8 text
            // before the codec parses it.
            var views = ViewConfigurationCodec.ReadResource(
                Encoding.UTF8.GetString(Convert.FromBase64String(entity.GetAttributeValue<string>("content")))
            );
            // Ids are compared in upper-case hyphenated form, so
            // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 matches a stored
            // 3F2504E0-4F89-11D3-9A0C-0305E82C3301. A ViewId that is not a guid makes Guid.Parse
            // throw as soon as a view is compared.
            var view = views.FirstOrDefault(x => x.ViewId == Guid.Parse(input.ViewId).ToString("D").ToUpper());
            
            if (view == null)
            {
                //It may be old project, but that doesn't need to check.
                return LoadOldData(serviceAdmin, serviceAdminId, serviceUser, serviceUserId, input);
            }
            else
            {
                // Only the matched view is serialized, not every view in the resource.
                return ViewConfigurationCodec.WriteView(view);
            }
        }

        /// <summary>
        /// Converts the legacy columns for this view into the newer row model and serializes them
        /// as one view. If the legacy resource has no columns for the view, the result is an empty
        /// string.
        /// </summary>
        private string LoadOldData(IOrganizationService serviceAdmin, Guid serviceAdminId, IOrganizationService serviceUser, Guid serviceUserId, InputWindowOnLoad input)
        {
            GetColumns(serviceAdmin, serviceUser, input, out List<D365Column> columns, out string v0, out string v1, out string v2);
            if (columns.Count > 0)
            {
                var rows = new List<RowV2>();
                foreach (var column in columns)
                {
                    // Each legacy if becomes an If holding exactly one Value condition, combined
                    // with "and".
                    var ifs = new List<If>();
                    foreach (var _if in column.Ifs)
                    {
                        ifs.Add(
                            new If
                            {
                                ConditionType = "and",
                                IfImage = _if.i4,
                                IfDescription = _if.i5,
                                Conditions = new List<Condition>() {
                                    new Condition {
                                        // Legacy attributes map as i0 to Left, i1 to Operator, i2
                                        // to Right and i6 to Type; i3 is not carried over.
                                        CompareType = "Value",
                                        Left = _if.i0,
                                        Type = _if.i6,
                                        Operator = _if.i1,
                                        Right =  _if.i2,
                                    }
                                }
                            }
                        );
                    }
                    // Use is true only for the exact lowercase string "true". A missing else
                    // element gives an empty image and description.
                    var row = new RowLegacyV2()
                    {
                        Column = column.c0,
                        Use = column.c1 == "true",
                        ElseImage = column?.Else?.e0 ?? string.Empty,
                        ElseDescription = column?.Else?.e1 ?? string.Empty,
                        Ifs = ifs
                    };
                    rows.Add(row);
                }
                // The legacy row has no owner, so OwnerId is empty and ViewNumber is zero. v2 must
                // parse as a guid or Guid.Parse throws, and it is upper-cased like the ids that
                // GetJson matches.
                var view = new ViewV2
                {
                    EntityName = v1,
                    ViewId = Guid.Parse(v2).ToString("D").ToUpper(),
                    ViewType = v0,
                    Rows = rows,
                    OwnerId = string.Empty,
                    ViewNumber = 0
                };
                return ViewConfigurationCodec.WriteView(view);
            }
            return string.Empty;
        }

        /// <summary>
        /// Options are joined with no separator. An empty field list yields an empty string. Titles
        /// are escaped so a display name cannot end the attribute or add markup.
        /// </summary>
        private string GetHtmlSelectViewFields(List<SelectField> viewFields)
        {
            // For example, a field with value name, title Account Name and data type String yields
            // one option whose value, title and datatype attributes are name, Account Name and
            // String, with Account Name as its text.
            return string.Join(string.Empty, viewFields.Select(f => "<option value='" + f.Value + "' title='" + System.Security.SecurityElement.Escape(f.Title) + "' datatype='" + f.DataType + "'>" + System.Security.SecurityElement.Escape(f.Title) + "</option>").ToArray());
        }

        /// <summary>
        /// Hand-builds a JSON object that maps each field's logical name to its option HTML. Every
        /// list starts with a blank option. Quotes and markup characters in labels become entities
        /// so a label cannot end the HTML attribute or the JSON string, or add markup.
        /// </summary>
        private string GetHtmlSelectOptionSetFields(List<D365SelectOptionSetField> optionSetFields)
        {
            // The object is built by string concatenation, with each field adding one quoted name,
            // a colon, its quoted option markup and a comma; the trailing comma is trimmed before
            // closing.
            var output = string.Empty;
            output += "{";
            foreach (var field in optionSetFields)
            {
                // Options are sorted by the user's localized label. A missing label sorts as null,
                // which comes before any text.
                var options = field.Options.OrderBy(o => o?.Label?.UserLocalizedLabel?.Label);
                // For EntityName fields the escaped label is used as the option value as well as
                // the text. Other fields use the numeric option value.
                if (field.DataType == "EntityName")
                {
                    output += "\"" + field.FieldLogicalName + "\":\"<option value='' title=''></option>" + string.Join(string.Empty, options.Select(f =>
                        "<option value='" +
                         System.Security.SecurityElement.Escape(f?.Label?.UserLocalizedLabel?.Label) +
                        "' title='" +
                         System.Security.SecurityElement.Escape(f?.Label?.UserLocalizedLabel?.Label) +
                        "'>" +
                         System.Security.SecurityElement.Escape(f?.Label?.UserLocalizedLabel?.Label) +
                        "</option>"
                    ).ToArray()) + "\",";
                }
                else
                {
                    output += "\"" + field.FieldLogicalName + "\":\"<option value='' title=''></option>" + string.Join(string.Empty, options.Select(f =>
                        $"<option value='{f?.Value}' title='{System.Security.SecurityElement.Escape(f?.Label?.UserLocalizedLabel?.Label)}'>{System.Security.SecurityElement.Escape(f?.Label?.UserLocalizedLabel?.Label)}</option>"
                    ).ToArray()) + "\",";
                }
            }
            if (output.EndsWith(","))
            {
                output = output.TrimEnd(',');
            }
            output += "}";
            // A list with no option-set fields returns an empty string rather than an empty JSON
            // object.
            if (output == "{}") {
                output = string.Empty;
            }
            return output;
        }

        #region Normal

        /// <summary>
        /// Reads the first legacy web resource found and picks the first view element whose v0, v1
        /// and v2 attributes equal the view type, entity name and view id. The comparison is
        /// case-sensitive and does not normalize the guid. When the resource or the view is
        /// missing, columns stays empty and the three strings stay empty.
        /// </summary>
        private void GetColumns(
            IOrganizationService serviceAdmin, 
            IOrganizationService serviceUser, 
            InputWindowOnLoad input,
            out List<D365Column> columns, 
            out string v0, 
            out string v1, 
            out string v2
        )
        {
            columns = new List<D365Column>();
            v0 = string.Empty;
            v1 = string.Empty;
            v2 = string.Empty;
            var query = new QueryByAttribute("webresource")
            {
                ColumnSet = new ColumnSet("content")
            };
            query.Attributes.AddRange("name");
            query.Values.AddRange(WEB_RESOURCE_DATA);
            var records = serviceAdmin.RetrieveMultiple(query);
            if (records.Entities.Count == 0)
            {
                return;
            }
            var entity = records.Entities[0];
            // The Base64 content is decoded as UTF-8 XML, and view elements are found at any
            // depth.
            var view = XDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(entity.GetAttributeValue<string>("content"))))
                .Descendants("view")
                .Where(
                    x =>
                        x.Attribute("v0")?.Value == input.ViewType &&
                        x.Attribute("v1")?.Value == input.EntityName &&
                        x.Attribute("v2")?.Value == input.ViewId)
                .FirstOrDefault();
            if (view == null)
            {
                return;
            }
            v0 = view?.Attribute("v0")?.Value;
            v1 = view?.Attribute("v1")?.Value;
            v2 = view?.Attribute("v2")?.Value;
            // Each column keeps its first else element, or null if there is none, and all of its
            // if elements at any depth. Absent if and else attributes become empty strings, while
            // absent c0 and c1 stay null.
            columns = view.Descendants("column").Select(c => new D365Column
            {
                c0 = c?.Attribute("c0")?.Value,
                c1 = c?.Attribute("c1")?.Value,
                Else = c.Descendants("else").Select(e => new D365Else
                {
                    e0 = e?.Attribute("e0")?.Value ?? string.Empty,
                    e1 = e?.Attribute("e1")?.Value ?? string.Empty
                }
                ).FirstOrDefault(),
                Ifs = c.Descendants("if").Select(i => new D365If
                {
                    i0 = i?.Attribute("i0")?.Value ?? string.Empty, //v
                    i1 = i?.Attribute("i1")?.Value ?? string.Empty, //Operator
                    i2 = i?.Attribute("i2")?.Value ?? string.Empty, //Condition
                    i3 = i?.Attribute("i3")?.Value ?? string.Empty, //Column Data Type
                    i4 = i?.Attribute("i4")?.Value ?? string.Empty, //Image
                    i5 = i?.Attribute("i5")?.Value ?? string.Empty, //Tool Tip Text
                    i6 = i?.Attribute("i6")?.Value ?? string.Empty, //value or key
                }).ToList()
            }).ToList();
        }

        #endregion

        #region GetIconCollections

        /// <summary>
        /// Starts from eight built-in collections that share one image prefix and differ in
        /// provider, category, numbering range and file extension. From and To are kept as strings,
        /// and two of the sets start at 0.
        /// </summary>
        private string GetIconCollections(IOrganizationService serviceAdmin, IOrganizationService serviceUser)
        {
            var list = new List<IconCollectionsData>();
            list.Add(new IconCollectionsData { Name = "Icons and Tooltips with D365", From = "1", To = "240", Prefix = "../../pl_/i", Provider = "Icons and Tooltips with D365", CategoryId = "1", Url = "", Extension = "svg" });
            list.Add(new IconCollectionsData { Name = "Aha-Soft", From = "1", To = "493", Prefix = "../../pl_/i", Provider = "aha-soft", CategoryId = "2", Url = "https://aha-soft.com", Extension = "png" });
            list.Add(new IconCollectionsData { Name = "Icons8", From = "1", To = "136", Prefix = "../../pl_/i", Provider = "icons8", CategoryId = "9", Url = "https://icons8.com", Extension = "svg" });
            list.Add(new IconCollectionsData { Name = "Axialis", From = "1", To = "136", Prefix = "../../pl_/i", Provider = "axialis", CategoryId = "10", Url = "https://axialis.com", Extension = "svg" });
            list.Add(new IconCollectionsData { Name = "Flaticon", From = "1", To = "390", Prefix = "../../pl_/i", Provider = "flaticon", CategoryId = "20", Url = "https://www.flaticon.com/authors/roundicons", Extension = "svg" });
            list.Add(new IconCollectionsData { Name = "Microsoft Fluent", From = "1", To = "600", Prefix = "../../pl_/i", Provider = "microsoft", CategoryId = "30", Url = "https://github.com/microsoft/fluentui-system-icons", Extension = "svg" });
            list.Add(new IconCollectionsData { Name = "Loading.io", From = "0", To = "36", Prefix = "../../pl_/i", Provider = "loading", CategoryId = "99", Url = "https://loading.io/spinner", Extension = "svg" });
            list.Add(new IconCollectionsData { Name = "Flaticon - Countries", From = "0", To = "259", Prefix = "../../pl_/i", Provider = "flaticon", CategoryId = "98", Url = "https://www.flaticon.com/packs/countrys-flags", Extension = "png" });

            // Extra collections are appended after the built-in ones, so the built-in entries come
            // first in the JSON.
            list = ReadMoreIconCollections(serviceAdmin, serviceUser, list);

            return SimpleJson.SerializeObject(list);
        }

        /// <summary>
        /// Finds solutions whose unique name begins with D365IconsAndTooltipsIconsCollection and
        /// reads each one's description as a JSON array of icon collections. The entries are
        /// appended to the given list, which is also the return value.
        /// </summary>
        private List<IconCollectionsData> ReadMoreIconCollections(
            IOrganizationService serviceAdmin,
            IOrganizationService serviceUser,
            List<IconCollectionsData> list
        )
        {
            var ns = new { uniquename = "D365IconsAndTooltipsIconsCollection" };
            var fetch = @"
<fetch>
  <entity name='solution'>
    <attribute name='description' />
    <filter type='and'>
      <condition attribute='uniquename' operator='begins-with' value='" + ns.uniquename + @"'/>
    </filter>
  </entity>
</fetch>";
            // Queried with the system-context service. Solutions with a null description are
            // skipped.
            var records = serviceAdmin.RetrieveMultiple(new FetchExpression(fetch));
            if (records.Entities.Count == 0) return list;
            foreach (var entity in records.Entities)
            {
                var descriptionText = entity.GetAttributeValue<string>("description");
                if (descriptionText != null)
                {
                    var response = SimpleJson.DeserializeObject<List<IconCollectionsData>>(descriptionText);
                    list.AddRange(response);
                }
            }
            return list;
        }

        #endregion
    }
}
