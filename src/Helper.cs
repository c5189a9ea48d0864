/*
 * Serves a Dataverse plug-in by reading and writing the add-on's settings kept in web resources,
 * building the list of visible columns for a system or personal view, and inspecting a view's
 * solution layers. serviceAdmin does metadata, web resource and solution work. serviceUser runs
 * only the queries that must reflect the caller's own access: role membership and the view lookup.
 * GetViewFields produces SelectField items whose Value and Alias follow an "alias.field"
 * convention, and GetOptionSetFields depends on that convention. The AI settings make a round
 * trip: EncryptAiApiKey output is stored in ai.xml, then GetAiConfig decodes and decrypts it, and
 * IsAiConfigured builds on GetAiConfig.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    public static class Helper
    {
        #region variables
        #region Web Resource
        /// <summary>
        /// Composite format string with two slots. The JavaScript path below uses the same folder
        /// pair and differs only in file name, so both files of one item live side by side.
        /// </summary>
        public const string WEB_RESOURCE_XML = "pl_/d365icons/{0}/{1}/data.xml";
        public const string WEB_RESOURCE_JS = "pl_/d365icons/{0}/{1}/javascript.js";
        #endregion
        #region Solution Data
        /// <summary>
        /// The unique name that CreateD365IconsAndTooltipsDataSolution looks up and creates and
        /// that AddWebResourceToSolution targets, so the solution has to exist before any web
        /// resource is added to it.
        /// </summary>
        public const string SOLUTION_DATA_LOGICAL_NAME = "D365IconsAndTooltipsData";
        public const string SOLUTION_DATA_NAME = "Icons and Tooltips with D365 Data";
        #endregion
        #region License
        /// <summary>
        /// GetLicenseKey queries this name and the older one below in a single OR filter, so a key
        /// stored under either path is found.
        /// </summary>
        public const string WEB_RESOURCE_LICENSE = "pl_/d365icons/license.xml";
        public const string WEB_RESOURCE_LICENSE_OLD = "pl_/data/license.xml";
        #endregion
        #region AI Configuration (v2.0.0.0)
        public const string WEB_RESOURCE_AI = "pl_/d365icons/ai.xml";
        /// <summary>
        /// Compared with role.roletemplateid in IsSystemAdministrator rather than with a role name.
        /// </summary>
        public const string SYSTEM_ADMIN_ROLE_TEMPLATE_ID = "627090FF-40A3-4053-8790-584EDC5BE201";
        /// <summary>
        /// Key material for the AI key. Its UTF-8 bytes are hashed with MD5 in both EncryptAiApiKey
        /// and DecryptAiApiKey, so changing it leaves every stored apikey value decrypting to an
        /// empty string or to unusable text.
        /// </summary>
        private const string AI_CRYPTO_PRIVATE_KEY = "<AI_CRYPTO_PRIVATE_KEY>";
        #endregion

        #region Common
        public const string VERSION = "v.2.0.0.0";
        #endregion

        /// <summary>Web resource types (webresourcetype).</summary>
        public enum WebResource
        {
            Xml = 4
        }

        #endregion

        #region AI Configuration helpers (v2.0.0.0)

        /// <summary>
        /// Simple 3DES encryption of the API key. It's obfuscation, not cryptographic guarantee: anyone with
        /// access to the DLL who decompiles it can find the key, and anyone with System Administrator can read
        /// the ai.xml anyway. Do not treat this as protection against admins.
        /// </summary>
        public static string EncryptAiApiKey(string plainText)
        {
            // An unset key maps to an empty string, and DecryptAiApiKey maps empty input back to
            // empty, so "not configured" survives a round trip.
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }

            using (var tripleDES = new System.Security.Cryptography.TripleDESCryptoServiceProvider())
            {
                // Derive a 16-byte key from the private key via MD5.
                using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    // MD5 gives 16 bytes, which is a valid two-key TripleDES key length.
                    // DecryptAiApiKey must derive the key the same way or decryption fails.
                    tripleDES.Key = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(AI_CRYPTO_PRIVATE_KEY));
                }
                // ECB is used with the provider's default PKCS7 padding, and both settings have to
                // match the decrypt side exactly.
                tripleDES.Mode = System.Security.Cryptography.CipherMode.ECB;

                var data = System.Text.Encoding.UTF8.GetBytes(plainText);
                using (var encryptor = tripleDES.CreateEncryptor())
                {
                    // The plaintext is padded to whole 8-byte blocks. For example, a 20-byte key
                    // becomes 24 encrypted bytes, which is 32 Base64 characters.
                    var encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                    // Base64 keeps the result as plain text so it can sit inside the apikey XML
                    // element.
                    return Convert.ToBase64String(encrypted);
                }
            }
        }

        /// <summary>
        /// Counterpart of EncryptAiApiKey. Returns empty string if the decrypt fails (e.g. the value was stored
        /// before this scheme existed, or it's corrupt) so the caller can treat it as "not configured" cleanly.
        /// </summary>
        public static string DecryptAiApiKey(string cipherText)
        {
            // A missing apikey element arrives here as null from GetAiConfig and yields empty,
            // which IsAiConfigured treats as "not configured".
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }

            try
            {
                using (var tripleDES = new System.Security.Cryptography.TripleDESCryptoServiceProvider())
                {
                    using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                    {
                        // Must mirror the key derivation and mode in EncryptAiApiKey.
                        tripleDES.Key = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(AI_CRYPTO_PRIVATE_KEY));
                    }
                    tripleDES.Mode = System.Security.Cryptography.CipherMode.ECB;

                    // Non-Base64 input throws FormatException, which the first catch handles.
                    var data = Convert.FromBase64String(cipherText);
                    using (var decryptor = tripleDES.CreateDecryptor())
                    {
                        // A wrong key or a ciphertext that is not a multiple of 8 bytes usually
                        // fails padding removal with CryptographicException, which the second
                        // catch handles.
                        var decrypted = decryptor.TransformFinalBlock(data, 0, data.Length);
                        return System.Text.Encoding.UTF8.GetString(decrypted);
                    }
                }
            }
            catch (FormatException)
            {
                return string.Empty;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Determines whether the current user holds the System Administrator role.
        /// Matching by roletemplateid is more robust than matching the localized role name, which varies by
        /// language pack installed on each environment.
        ///
        /// Uses the user-impersonating service (serviceUser), not serviceAdmin, so the check reflects the
        /// roles of the calling user.
        /// </summary>
        public static bool IsSystemAdministrator(IOrganizationService serviceUser)
        {
            // Joins role to the systemuserroles intersect table, filtered by eq-userid, which
            // resolves to the user the service runs as. Only roles assigned directly to that user
            // through systemuserroles match, and top='1' is enough because only existence matters.
            string fetchXml = @"
<fetch top='1'>
  <entity name='role'>
    <attribute name='roleid'/>
    <filter>
      <condition attribute='roletemplateid' operator='eq' value='" + SYSTEM_ADMIN_ROLE_TEMPLATE_ID + @"'/>
    </filter>
    <link-entity name='systemuserroles' from='roleid' to='roleid' intersect='true'>
      <filter>
        <condition attribute='systemuserid' operator='eq-userid'/>
      </filter>
    </link-entity>
  </entity>
</fetch>";

            var result = serviceUser.RetrieveMultiple(new FetchExpression(fetchXml));
            // Any single matching row means the user holds the role.
            return result.Entities.Count > 0;
        }

        /// <summary>
        /// Reads ai.xml from the webresource table and returns the decoded configuration, or null when the
        /// webresource does not exist yet (e.g. fresh install before first save).
        /// Uses serviceAdmin since regular users don't have read rights to this webresource.
        /// </summary>
        public static AiConfigData GetAiConfig(IOrganizationService serviceAdmin)
        {
            // Matches the web resource by its exact unique name and reads only the Base64 content
            // column.
            var query = new QueryByAttribute
            {
                EntityName = Webresource.EntityLogicalName,
                ColumnSet = new ColumnSet("content")
            };
            query.AddAttributeValue("name", WEB_RESOURCE_AI);

            EntityCollection entities = serviceAdmin.RetrieveMultiple(query);
            // No record yet is reported as null, the same as an empty or unreadable record below.
            if (entities.Entities.Count == 0)
            {
                return null;
            }

            // Web resource content is stored as Base64 of the file bytes, so it is decoded before
            // parsing as UTF-8 XML.
            string encodedContent = entities.Entities[0].GetAttributeValue<string>("content");
            if (string.IsNullOrWhiteSpace(encodedContent))
            {
                return null;
            }

            try
            {
                string xmlContent = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encodedContent));
                var doc = XDocument.Parse(xmlContent);
                var root = doc.Root;
                // Only a document whose root is <ai> counts, and anything else is treated as
                // absent.
                if (root == null || root.Name != "ai")
                {
                    return null;
                }

                // The explicit string cast yields null for a missing element, so a missing url or
                // model becomes an empty string and a missing apikey becomes empty through
                // DecryptAiApiKey.
                return new AiConfigData
                {
                    Url = (string)root.Element("url") ?? string.Empty,
                    Model = (string)root.Element("model") ?? string.Empty,
                    ApiKey = DecryptAiApiKey((string)root.Element("apikey"))
                };
            }
            catch (FormatException)
            {
                // Content wasn't valid Base64 — treat as absent, same as no record.
                return null;
            }
            catch (XmlException)
            {
                // Malformed XML is treated like a missing record, so callers only ever see null or
                // a filled object.
                return null;
            }
        }

        /// <summary>
        /// True only when all three AI fields (URL, Model, API Key) are filled in with non-whitespace.
        /// </summary>
        public static bool IsAiConfigured(IOrganizationService serviceAdmin)
        {
            // A single read is enough. Whitespace-only values count as missing, as does a null
            // config.
            var config = GetAiConfig(serviceAdmin);
            return config != null
                && !string.IsNullOrWhiteSpace(config.Url)
                && !string.IsNullOrWhiteSpace(config.Model)
                && !string.IsNullOrWhiteSpace(config.ApiKey);
        }
        #endregion

        #region public methods
        /// <summary>
        /// To add a piece of data to existing solution data
        /// </summary>
        /// <param name="serviceAdmin"></param>
        /// <param name="serviceUser"></param>
        /// <param name="webResourceId"></param>
        public static void AddWebResourceToSolution(IOrganizationService serviceAdmin, IOrganizationService serviceUser, Guid webResourceId)
        {
            // AddRequiredComponents is false, so only the web resource itself is added and no
            // dependencies are pulled in. The solution named SOLUTION_DATA_LOGICAL_NAME must
            // already exist.
            var addComponentReq = new AddSolutionComponentRequest()
            {
                AddRequiredComponents = false,
                ComponentType = (int)componenttype.WebResource,
                ComponentId = webResourceId,
                SolutionUniqueName = SOLUTION_DATA_LOGICAL_NAME,
                DoNotIncludeSubcomponents = false,
            };

            serviceAdmin.Execute(addComponentReq);
        }

        /// <summary>
        /// To get all fields from a view
        /// </summary>
        /// <param name="serviceAdmin"></param>
        /// <param name="serviceUser"></param>
        /// <param name="entityName"></param>
        /// <param name="viewId"></param>
        /// <param name="viewType"></param>
        /// <returns></returns>
        public static List<SelectField> GetViewFields(IOrganizationService serviceAdmin, IOrganizationService serviceUser, string entityName, string viewId, string viewType)
        {
            // Both inputs are XML-escaped before being placed into FetchXML attribute values, so
            // quotes or angle brackets cannot break the query. viewType serves as the entity name
            // and also forms the id column, so "savedquery" gives the condition on savedqueryid.
            var logicalTable = new
            {
                savedqueryid = System.Security.SecurityElement.Escape(viewId),
                entityname = System.Security.SecurityElement.Escape(viewType)
            };
            var fetchPart = $@"
<fetch>
  <entity name='{logicalTable.entityname}'>
    <attribute name='fetchxml' />
    <attribute name='layoutxml' />
    <attribute name='columnsetxml' />
    <filter type='and'>
      <condition attribute='{logicalTable.entityname}id' operator='eq' value='{logicalTable.savedqueryid}'/>
    </filter>
  </entity>
</fetch>";
            // Uses serviceUser, so a view the caller cannot read comes back as no row.
            EntityCollection result = serviceUser.RetrieveMultiple(new FetchExpression(fetchPart));

            // Anything other than exactly one matching view yields an empty list instead of an
            // error.
            if (result.Entities.Count != 1)
            {
                return new List<SelectField>();
            }
            else
            {
                XDocument doc = null;
                var createQueryRequestList = new List<OrganizationRequest>();
                // fetchPart is reused and now holds the view's own FetchXML. doc keeps whichever
                // document was parsed, and the link-entity lookups below read from it.
                fetchPart = result.Entities[0].GetAttributeValue<string>("fetchxml");
                string layoutxmlPart = result.Entities[0].GetAttributeValue<string>("layoutxml");
                // The view's fetchxml is preferred. columnsetxml is only used when fetchxml is
                // null.
                if (fetchPart != null)
                {
                    doc = XDocument.Parse(fetchPart);
                    // Descendants("entity") matches elements named exactly "entity", not
                    // "link-entity", and Elements("attribute") takes direct children, so only the
                    // main entity's columns are collected here.
                    var mainFields = doc.Descendants("fetch").Descendants("entity").Elements("attribute").Select(x => new { LogicalName = x?.Attribute("name")?.Value }).ToList();
                    foreach (var item in mainFields)
                    {
                        if (item.LogicalName != null)
                        {
                            // RetrieveAsIfPublished false reads published metadata only.
                            var requestMain = new RetrieveAttributeRequest
                            {
                                EntityLogicalName = entityName,
                                LogicalName = item.LogicalName,
                                RetrieveAsIfPublished = false
                            };
                            createQueryRequestList.Add(requestMain);
                        }
                    }
                }
                else
                {
                    // In the columnsetxml branch each column element's text is the logical name.
                    // doc then holds no fetch element, so every link-entity query below finds
                    // nothing and only main-entity fields remain.
                    doc = XDocument.Parse(result.Entities[0].GetAttributeValue<string>("columnsetxml"));
                    var mainFields = doc.Descendants("columnset").Elements("column").Select(x => new { LogicalName = x?.Value }).ToList();
                    foreach (var item in mainFields)
                    {
                        if (item.LogicalName != null)
                        {
                            var requestMain = new RetrieveAttributeRequest
                            {
                                EntityLogicalName = entityName,
                                LogicalName = item.LogicalName,
                                RetrieveAsIfPublished = false
                            };
                            createQueryRequestList.Add(requestMain);
                        }
                    }
                }
                // Runs one metadata request per column in sequence, using the admin service
                // because metadata reads need it.
                var attributeResponseList = new List<OrganizationResponse>();
                foreach (var item in createQueryRequestList)
                {
                    attributeResponseList.Add(serviceAdmin.Execute(item));
                }
                // Main-entity fields get an empty Alias, which GetOptionSetFields relies on
                // through Alias.Length. IsPrimaryName is a nullable bool turned into text and
                // compared with "true", so a primary column's title reads, for example, "Account
                // Name (Primary Name)".
                List<SelectField> fieldList = attributeResponseList.Select(r => new SelectField
                {
                    Value = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.LogicalName,
                    Title = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.DisplayName?.UserLocalizedLabel?.Label + (((RetrieveAttributeResponse)r)?.AttributeMetadata?.IsPrimaryName.ToString().ToLower() == "true" ? " (Primary Name)" : ""),
                    DataType = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.AttributeType.Value.ToString(),
                    EntityLogicalName = entityName,
                    Alias = string.Empty
                }).OrderBy(o => o.Title).ToList();
                // Descendants("link-entity") also reaches nested link-entities. Each attribute's
                // entity name is taken from its parent link-entity's name attribute.
                var linkFields = doc.Descendants("fetch").Descendants("entity").Descendants("link-entity").Elements("attribute").Select(x => new { LogicalName = x?.Attribute("name")?.Value, EntityLogicalName = x?.Parent?.Attribute("name")?.Value }).ToList();
                createQueryRequestList = new List<OrganizationRequest>();
                foreach (var item in linkFields)
                {
                    if (item.LogicalName != null)
                    {
                        var requestMain = new RetrieveAttributeRequest
                        {
                            EntityLogicalName = item.EntityLogicalName,
                            LogicalName = item.LogicalName,
                            RetrieveAsIfPublished = false
                        };
                        createQueryRequestList.Add(requestMain);
                    }
                }
                attributeResponseList = new List<OrganizationResponse>();
                foreach (var item in createQueryRequestList)
                {
                    attributeResponseList.Add(serviceAdmin.Execute(item));
                }
                // Linked field metadata carries the linked entity's name. It is used below to pair
                // each field with its link-entity.
                var linkFieldList = attributeResponseList.Select(r => new SelectField { Value = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.LogicalName, Title = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.DisplayName?.UserLocalizedLabel?.Label, DataType = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.AttributeType.Value.ToString(), EntityLogicalName = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.EntityLogicalName }).ToList();
                // Uses Elements, so only link-entities that are direct children of the main entity
                // are listed. Their "to" attribute names the main entity's lookup column, and
                // alias is the prefix used in layout cell names.
                var linkFieldInfoList = doc.Descendants("fetch").Descendants("entity").Elements("link-entity").Select(x => new { EntityLogicalName = x?.Attribute("name")?.Value, FieldLogicalName = x?.Attribute("to")?.Value, Alias = x?.Attribute("alias")?.Value }).ToList();
                createQueryRequestList = new List<OrganizationRequest>();
                foreach (var link in linkFieldInfoList)
                {
                    if (link.FieldLogicalName != null)
                    {
                        // The "to" column belongs to the main entity, which is why entityName is
                        // used here instead of the link's entity.
                        var requestMain = new RetrieveAttributeRequest
                        {
                            EntityLogicalName = entityName,
                            LogicalName = link.FieldLogicalName,
                            RetrieveAsIfPublished = false
                        };
                        createQueryRequestList.Add(requestMain);
                    }
                }
                attributeResponseList = new List<OrganizationResponse>();
                foreach (var item in createQueryRequestList)
                {
                    attributeResponseList.Add(serviceAdmin.Execute(item));
                }
                // The lookup's display name is kept here so linked column titles can say which
                // relationship they came through.
                var linkToFieldList = attributeResponseList.Select(r => new { FieldDisplayName = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.DisplayName?.UserLocalizedLabel?.Label, FieldLogicalName = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.LogicalName, FieldDataType = ((RetrieveAttributeResponse)r)?.AttributeMetadata?.AttributeType.Value.ToString() }).ToList();
                // Pairs each lookup's metadata with its link-entity description by logical name to
                // pick up the alias and target entity.
                var linkLookups = from linkToField in linkToFieldList
                                  join linkTo in linkFieldInfoList on linkToField.FieldLogicalName equals linkTo.FieldLogicalName
                                  select new
                                  {
                                      FieldDataType = linkToField.FieldDataType,
                                      FieldLogicalName = linkToField.FieldLogicalName,
                                      FieldTitle = linkToField.FieldDisplayName,
                                      Alias = linkTo.Alias,
                                      EntityLogicalName = linkTo.EntityLogicalName
                                  };
                // Attaches every linked attribute to its link-entity by entity name. Alias "a_1"
                // with field "fullname" and lookup title "Primary Contact" becomes Value
                // "a_1.fullname" and Title "Full Name (Primary Contact)".
                var linkSelectFields = from joinField in linkLookups
                                       join linkField in linkFieldList on joinField.EntityLogicalName equals linkField.EntityLogicalName
                                       select new SelectField
                                       {
                                           DataType = linkField.DataType,
                                           EntityLogicalName = linkField.EntityLogicalName,
                                           Value = joinField.Alias + "." + linkField.Value,
                                           Title = linkField.Title + " (" + joinField.FieldTitle + ")",
                                           Alias = joinField.Alias
                                       };
                // Main fields come before linked ones, each group sorted by title. The final order
                // is set by layout position anyway.
                List<SelectField> firstList = fieldList.OrderBy(o => o.Title).ToList();
                List<SelectField> secondList = linkSelectFields.OrderBy(o => o.Title).ToList();
                var fieldAttributeList = firstList.Concat(secondList).ToList();
                // Without layoutxml no field receives a LayoutColumnIndex, so the final filter
                // returns an empty list.
                if (layoutxmlPart != null)
                {
                    XDocument xmlGrid = XDocument.Parse(layoutxmlPart);
                    // The counter is advanced inside Select and read once by ToList. The first
                    // visible cell gets 2, the next 3, and so on. Cells with ishidden="1" are
                    // skipped and use no number.
                    int? index = 2;
                    var layoutXml = xmlGrid.Descendants("grid").Descendants("row").Elements("cell").Where(x => x?.Attribute("ishidden")?.Value != "1").Select(x => new
                    {
                        LayoutColumnIndex = index++,
                        Value = x?.Attribute("name")?.Value
                    }).ToList();
                    foreach (var node in layoutXml)
                    {
                        // Matches layout cell names against Value. Linked columns are only kept if
                        // the cell name uses the same "alias.field" form, and only the first field
                        // with a given Value is updated.
                        var field = fieldAttributeList.FirstOrDefault(x => x.Value == node.Value);
                        if (field != null)
                        {
                            field.LayoutColumnIndex = node.LayoutColumnIndex;
                            // Virtual columns that appear in the layout are relabelled Picklist,
                            // so GetOptionSetFields, which filters on that type name, includes
                            // them.
                            if (field.DataType == "Virtual")
                            {
                                field.DataType = "Picklist";
                            }
                        }
                    }
                }
                // Keeps only columns shown in the layout, in layout order.
                return fieldAttributeList.Where(x => x.LayoutColumnIndex.HasValue).OrderBy(x => x.LayoutColumnIndex).ToList();
            }
        }
        /// <summary>
        /// To get resource string from assembly
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetEmbeddedResource(string path)
        {
            // Any failure is rethrown as InvalidPluginExecutionException naming the path. This
            // includes an unknown resource name, where the null stream makes the StreamReader
            // constructor throw.
            try
            {
                string result = string.Empty;
                // path must be the full manifest resource name as compiled into this assembly.
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(path))
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                    {
                        result = reader.ReadToEnd();
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("The embedded resource '" + path + "' could not be read.", ex);
            }
        }
        /// <summary>
        /// To get option set list by view fields list
        /// </summary>
        /// <param name="serviceAdmin"></param>
        /// <param name="serviceUser"></param>
        /// <param name="viewFields"></param>
        /// <returns></returns>
        public static List<D365SelectOptionSetField> GetOptionSetFields(IOrganizationService serviceAdmin, IOrganizationService serviceUser, List<SelectField> viewFields)
        {
            // Keeps only types that carry a fixed list of options. DataType holds
            // AttributeTypeCode names as produced by GetViewFields.
            var filterViewFields = viewFields.Where(w => w.DataType == AttributeTypeCode.Picklist.ToString()
                                                      || w.DataType == AttributeTypeCode.Boolean.ToString()
                                                      || w.DataType == AttributeTypeCode.State.ToString()
                                                      || w.DataType == AttributeTypeCode.Status.ToString()
                                                      || w.DataType == AttributeTypeCode.EntityName.ToString()
            );
            List<D365SelectOptionSetField> optionSetList = new List<D365SelectOptionSetField>();
            foreach (var field in filterViewFields)
            {
                var attributeRequest = new RetrieveAttributeRequest
                {
                    EntityLogicalName = field.EntityLogicalName,
                    LogicalName = field.Value.Contains(".") ? field.Value.Split('.')[1] : field.Value,
                    RetrieveAsIfPublished = false
                };
                // Issues one metadata request per option field.
                var response = (RetrieveAttributeResponse)serviceAdmin.Execute(attributeRequest);
                // A two-option column has no Options collection, so its true and false options are
                // wrapped into one, true first.
                if (response.AttributeMetadata is BooleanAttributeMetadata)
                {
                    optionSetList.Add(new D365SelectOptionSetField
                    {
                        FieldLogicalName = (field.Alias.Length > 0 ? $"{field.Alias}." : string.Empty) + response?.AttributeMetadata?.LogicalName,
                        DataType = response?.AttributeMetadata?.AttributeType.Value.ToString(),
                        Options = new OptionMetadataCollection(new List<OptionMetadata>{
                            ((BooleanAttributeMetadata)response.AttributeMetadata).OptionSet.TrueOption,
                            ((BooleanAttributeMetadata)response.AttributeMetadata).OptionSet.FalseOption
                        })
                    });
                }
                else
                {
                    optionSetList.Add(new D365SelectOptionSetField
                    {
                        FieldLogicalName = (field.Alias.Length > 0 ? $"{field.Alias}." : string.Empty) + response?.AttributeMetadata?.LogicalName,
                        DataType = response?.AttributeMetadata?.AttributeType.Value.ToString(),
                        Options = ((EnumAttributeMetadata)response?.AttributeMetadata).OptionSet.Options
                    });
                }
            }
            return optionSetList;
        }
        /// <summary>
        /// To check that pl_/d365icons/license.xml license is valid
        /// </summary>
        /// <param name="context"></param>
        /// <param name="serviceAdmin"></param>
        /// <param name="serviceUser"></param>
        /// <returns>bool</returns>
        public static bool GetIsLicensed(IPluginExecutionContext context, IOrganizationService serviceAdmin, IOrganizationService serviceUser)
        {
            var licenseContent = GetLicenseKey(serviceAdmin);
            // A missing key short-circuits to false. Otherwise the key is checked against the
            // organization name by LicenseKey.
            return licenseContent != null && new LicenseKey().IsCorrectLicenseKey(licenseContent, context.OrganizationName);
        }
        /// <summary>
        /// The key stored in pl_/d365icons/license.xml (or the old pl_/data/license.xml), null when there is none
        /// </summary>
        public static string GetLicenseKey(IOrganizationService serviceAdmin)
        {
            var webResourceLogicalTable = new
            {
                name = WEB_RESOURCE_LICENSE,
                name2 = WEB_RESOURCE_LICENSE_OLD,
            };
            // One query covers both the current and the older license path.
            var fetchPart = $@"
<fetch>
  <entity name='webresource'>
    <attribute name='content' />
    <attribute name='webresourceid' />
    <filter type='or'>
      <condition attribute='name' operator='eq' value='{webResourceLogicalTable.name}'/>
      <condition attribute='name' operator='eq' value='{webResourceLogicalTable.name2}'/>
    </filter>
  </entity>
</fetch>";
            EntityCollection result = serviceAdmin.RetrieveMultiple(new FetchExpression(fetchPart));
            // No license web resource at either path means no key.
            if (result.Entities.Count == 0)
            {
                return null;
            }
            else
            {
                // The query has no ordering, so if both paths exist, either record may be the one
                // used.
                var licenseRecord = result.Entities[0];
                // Content is decoded from Base64 to UTF-8 XML, and the key is the text of a root
                // element named license.
                return XDocument.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(licenseRecord.GetAttributeValue<string>("content")))).Element("license").Value;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// To create new publisher
        /// </summary>
        /// <param name="serviceAdmin"></param>
        /// <param name="serviceUser"></param>
        /// <returns></returns>
        static Guid CreateNewPublisher(IOrganizationService serviceAdmin, IOrganizationService serviceUser)
        {
            // customizationprefix "pl" matches the pl_ prefix of the web resource names declared
            // above.
            var entityPublisher = new Entity(Publisher.EntityLogicalName);
            entityPublisher["friendlyname"] = "Icons and Tooltips with D365 Publisher";
            entityPublisher["uniquename"] = "d365iconsandtooltipspublisher";
            entityPublisher["customizationprefix"] = "pl";
            entityPublisher["address1_addresstypecode"] = new OptionSetValue(1);
            entityPublisher["address1_city"] = "Sample City";
            entityPublisher["address1_country"] = "Sample Country";
            entityPublisher["description"] = "This publisher created to use with Icons and Tooltips with D365 Data solution";
            entityPublisher["customizationoptionvalueprefix"] = 88888;
            entityPublisher["supportingwebsiteurl"] = "https://publisher.example";
            entityPublisher["emailaddress"] = "contact@publisher.example";
            return serviceAdmin.Create(entityPublisher);
        }
        /// <summary>
        /// To create new Data Solution with new Publisher
        /// </summary>
        /// <param name="serviceAdmin"></param>
        /// <param name="serviceUser"></param>
        public static void CreateD365IconsAndTooltipsDataSolution(IOrganizationService serviceAdmin, IOrganizationService serviceUser)
        {
            // Exact match on the solution's unique name. The solution and a new publisher are only
            // created when no solution with that name exists, so repeat calls do nothing.
            var query = new QueryByAttribute { EntityName = Solution.EntityLogicalName };
            query.Attributes.Add("uniquename");
            // AddRange with one value pairs it with the single attribute added above.
            query.Values.AddRange(SOLUTION_DATA_LOGICAL_NAME);
            EntityCollection solutions = serviceAdmin.RetrieveMultiple(query);
            if (solutions.Entities.Count == 0)
            {
                Guid publisherId = CreateNewPublisher(serviceAdmin, serviceUser);
                var entity = new Entity(Solution.EntityLogicalName);
                entity["uniquename"] = SOLUTION_DATA_LOGICAL_NAME;
                entity["friendlyname"] = SOLUTION_DATA_NAME;
                entity["publisherid"] = new EntityReference(Publisher.EntityLogicalName, publisherId);
                // The solution version is set once at creation and is not updated on later calls.
                entity["version"] = "2.0.0.0";
                entity["description"] = "This solution created by Icons and Tooltips with D365 add-on to save JavaScript (.js) and Data (.xml) file.";
                serviceAdmin.Create(entity);
            }
        }

        /// <summary>
        /// Returns every column of every layer of the view, ordered by msdyn_order ascending.
        /// IsViewHaveActiveLayer depends on that order when it checks the first entry.
        /// </summary>
        public static List<Entity> GetLayers(IOrganizationService serviceAdmin, string viewId)
        {
            var request = new RetrieveMultipleRequest();
            request.Query = new QueryExpression("msdyn_componentlayer")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(true),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("msdyn_solutioncomponentname", ConditionOperator.Equal, "SavedQuery"),
                        new ConditionExpression("msdyn_componentid", ConditionOperator.Equal, viewId)
                    }
                },
                Orders =
                {
                    new OrderExpression("msdyn_order", OrderType.Ascending)
                }
            };
            return ((RetrieveMultipleResponse)serviceAdmin.Execute(request)).EntityCollection.Entities.ToList();
        }

        /// <summary>
        /// Runs the same layer query as GetLayers but reduces it to one overwrite time.
        /// </summary>
        public static DateTime? GetLastManagedModifiedOn(IOrganizationService serviceAdmin, string viewId)
        {
            var request = new RetrieveMultipleRequest();
            request.Query = new QueryExpression("msdyn_componentlayer")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(true),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("msdyn_solutioncomponentname", ConditionOperator.Equal, "SavedQuery"),
                        new ConditionExpression("msdyn_componentid", ConditionOperator.Equal, viewId)
                    }
                },
                Orders =
                {
                    new OrderExpression("msdyn_order", OrderType.Ascending)
                }
            };
            var response = (RetrieveMultipleResponse)serviceAdmin.Execute(request);
            DateTime? lastModified = null;
            // A single layer supplies its own time. With several layers, an "Active" top layer is
            // skipped in favour of the next one. For example, layers [Active, SolutionA] give
            // SolutionA's time.
            if (response.EntityCollection.Entities.Count == 1)
            {
                var firstLayerVersion = response.EntityCollection.Entities[0];
                // GetAttributeValue<DateTime> returns default(DateTime) when the column is absent,
                // not null.
                lastModified = firstLayerVersion.GetAttributeValue<DateTime>("msdyn_overwritetime");
            }
            else if (response.EntityCollection.Entities.Count > 1)
            {
                if (response.EntityCollection.Entities[0].GetAttributeValue<string>("msdyn_solutionname") == "Active")
                {
                    var secondLayerVersion = response.EntityCollection.Entities[1];
                    lastModified = secondLayerVersion.GetAttributeValue<DateTime>("msdyn_overwritetime");
                }
                else
                {
                    var firstLayerVersion = response.EntityCollection.Entities[0];
                    lastModified = firstLayerVersion.GetAttributeValue<DateTime>("msdyn_overwritetime");
                }
            }
            // No layers, or a year of 1900, gives null.
            return lastModified.HasValue && lastModified.Value.Year != 1900 ? lastModified.Value : (DateTime?)null;
        }

        public static bool GetIsManagedSavedUserView(IOrganizationService serviceAdmin, string viewId)
        {
            var savedQueryTable = new
            {
                savedqueryid = System.Security.SecurityElement.Escape(viewId)
            };
            // Escapes viewId before it goes into the condition value. Only the first row is read
            // even though top is 50.
            var fetchPart = $@"<?xml version=""1.0"" encoding=""utf-16""?>
<fetch top=""50"">
  <entity name=""savedquery"">
    <attribute name=""ismanaged"" />
    <filter type=""and"">
      <condition attribute=""savedqueryid"" operator=""eq"" value=""{savedQueryTable.savedqueryid}"" />
    </filter>
  </entity>
</fetch>";
            EntityCollection result = serviceAdmin.RetrieveMultiple(new FetchExpression(fetchPart));
            if (result.Entities.Count == 0)
            {
                // An unknown view id counts as not managed.
                return false;
            }
            else
            {
                // A missing ismanaged value reads as false.
                return result.Entities[0].GetAttributeValue<bool>("ismanaged");
            }
        }
        #endregion
        internal static bool IsViewHaveActiveLayer(List<Entity> layers)
        {
            // Expects layers in the ascending msdyn_order that GetLayers returns. An empty list
            // gives false.
            return layers.Count > 0 && layers[0].GetAttributeValue<string>("msdyn_solutionname") == "Active";
        }

        public static string GetLayoutXmlFromJson(string json)
        {
            // Looks up the "layoutxml" entry in the deserialized Attributes. A missing entry, or
            // one whose value is null, gives an empty string.
            return SimpleJson.DeserializeObject<LayerSavedQuery>(json).Attributes.FirstOrDefault(x => x.Key == "layoutxml")?.Value.ToString() ?? string.Empty;
        }
        public static string RemoveImageProviderAttributes(string layoutXml)
        {
            // Null or empty input is returned unchanged without parsing.
            if (string.IsNullOrEmpty(layoutXml))
            {
                return layoutXml;
            }

            var doc = new XmlDocument();
            // Malformed XML throws XmlException from LoadXml and is not caught here.
            doc.LoadXml(layoutXml);

            // Visits every cell element at any depth. RemoveNamedItem does nothing when the
            // attribute is absent, so cells without image settings are left as they are.
            foreach (XmlNode cell in doc.SelectNodes("//cell"))
            {
                cell.Attributes.RemoveNamedItem("imageproviderfunctionname");
                cell.Attributes.RemoveNamedItem("imageproviderwebresource");
            }
            // Returns the re-serialized document, so whitespace and formatting can differ from the
            // input even when nothing was removed.
            return doc.OuterXml;
        }
    }
}
