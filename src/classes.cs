/*
 * Declares the shapes exchanged as JSON by the custom action handlers, the rule model that
 * JavascriptCode turns into script, and a strict Base64 codec for custom rule source. Rule
 * configuration comes in two schemas. View, Row, If and Condition form the first. ViewV2 holds
 * RowV2 items that are either RowLegacyV2, carrying the same fields as Row, or RowCustomV2,
 * carrying a CustomConditionV1 whose Base64 source is decoded by SourceBase64Codec. Most input and
 * output classes are plain property bags with no logic.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Microsoft.Xrm.Sdk.Metadata;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    public class InputWindowOnLoad
    {
        public string ViewId { get; set; }
        public string ViewType { get; set; }
        public string EntityName { get; set; }
    }

    /// <summary>
    /// Strings default to empty rather than null, so a reply with only some members set still has
    /// every text field filled.
    /// </summary>
    public class OutputWindowOnLoad
    {
        public string HtmlSelectViewFields { get; set; } = string.Empty;
        public string HtmlSelectOptionSetFields { get; set; } = string.Empty;
        public string Json { get; set; } = string.Empty;
        public bool IsSystemAdmin { get; set; }
        public bool IsAiConfigured { get; set; }
        public string IconCollections { get; set; } = string.Empty;
        public string ManagedViewMessage { get; set; } = string.Empty;
    }

    public class AiConfigData
    {
        public string Url { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
    }

    public class InputAiGenerateRule
    {
        public string ViewId { get; set; } = string.Empty;
        public string ViewType { get; set; } = string.Empty;
        public string EntityName { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
    }

    public class OutputAiGenerateRule
    {
        public string Status { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Json { get; set; } = string.Empty;
    }

    public class InputSaveAiConfig
    {
        public string Url { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
    }

    public class OutputAiConfig
    {
        public string Status { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public bool IsAiConfigured { get; set; }
        public string Url { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
    }

    public class D365If
    {
        public string i0 { get; set; } = string.Empty;
        public string i1 { get; set; } = string.Empty;
        public string i2 { get; set; } = string.Empty;
        public string i3 { get; set; } = string.Empty;
        public string i4 { get; set; } = string.Empty;
        public string i5 { get; set; } = string.Empty;
        public string i6 { get; set; } = string.Empty;
    }

    public class D365Else
    {
        public string e0 { get; set; } = string.Empty;
        public string e1 { get; set; } = string.Empty;
    }

    /// <summary>
    /// Ifs starts as an empty list, but Else starts as null, so readers must check Else before use.
    /// </summary>
    public class D365Column
    {
        public string c0 { get; set; } = string.Empty;
        public string c1 { get; set; } = string.Empty;
        public List<D365If> Ifs { get; set; } = new List<D365If>();
        public D365Else Else { get; set; }
    }

    public class SelectField
    {
        public string EntityLogicalName { get; set; }
        public string Value { get; set; }
        public string Title { get; set; }
        public string DataType { get; set; }
        public string Alias { get; set; }
        /// <summary>
        /// Nullable, so a field with no layout position can be told apart from position zero.
        /// </summary>
        public int? LayoutColumnIndex { get; set; }
    }

    public class D365SelectOptionSetField
    {
        public string FieldLogicalName { get; set; }
        public string DataType { get; set; }
        public OptionMetadataCollection Options { get; set; }
    }

    public class IconCollectionsData
    {
        public string Name { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Prefix { get; set; }
        public string Provider { get; set; }
        public string CategoryId { get; set; }
        public string Url { get; set; }
        public string Extension { get; set; }
    }

    public class OutputGlobalOnLoad
    {
        public bool IsSystemOrCustomizer { get; set; }
        public bool AccessDenied { get; set; }
    }

    public class InputGlobalOnLoad
    {

    }

    public class InputLicenseKey
    {
        public string LicenseKey { get; set; }
    }

    public class OutputLicenseKey
    {
        public string Status { get; set; }
    }

    public class OutputLoadOnce
    {
        public string Status { get; set; }
    }

    public class OutputSave
    {
        public string Status { get; set; }
        public string WebResourceIdData { get; set; }
        public string WebResourceIdIcon { get; set; }
    }

    public class InputSave
    {
        public string ViewId { get; set; }
        public string ViewType { get; set; }
        public string EntityName { get; set; }
        public string Json { get; set; }
        public string KEY1 { get; set; }
        public string KEY2 { get; set; }
    }

    public class InputSaveSetup
    {
        public string ImpersonatingUser { get; set; }
    }

    public class OutputSaveSetup
    {
        public string Status { get; set; }
    }

    public class OutputSetupOnLoad
    {
        public string D365IconsAndTooltipsVersion { get; set; } = string.Empty;
        public string D365Version { get; set; } = string.Empty;
        public string D365Organization { get; set; } = string.Empty;
        public string DateExpire { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
    }

    public class InputLoadView
    {
        public string EntityName { get; set; }
        public string ViewType { get; set; }
        public string Permission { get; set; }
    }

    public class OutputLoadView
    {
        public string HtmlOptions { get; set; }
    }

    public class NameValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class InputPublishEntity
    {
        public string EntityName { get; set; }
    }

    public class OutputPublishEntity
    {
        public string Status { get; set; }
    }

    public class InputPublishXml
    {
        public string Value1 { get; set; }
        public string Value2 { get; set; }
        public string Value3 { get; set; }
    }

    public class OutputPublishXml
    {
        public string Status { get; set; }
    }

    /// <summary>
    /// Rows has no initial value, and GetFunctions and GetReturn iterate it directly, so it must be
    /// set. ViewNumber and ViewId form the first two parts of every generated function name.
    /// </summary>
    public class View
    {
        public int ViewNumber { get; set; }
        public string OwnerId { get; set; }
        public string ViewId { get; set; }
        /// <summary>
        /// The generator reads only the first view's ViewType; userquery adds the user id to the
        /// script's variable name.
        /// </summary>
        public string ViewType { get; set; }
        public string EntityName { get; set; }
        public List<Row> Rows { get; set; }
    }

    public class Row
    {
        /// <summary>
        /// Rows with Use false produce no function and no return entry.
        /// </summary>
        public bool Use { get; set; }
        /// <summary>
        /// Turned into part of a script identifier by SafeJsName.
        /// </summary>
        public string Column { get; set; }
        /// <summary>
        /// Must not be null. Empty selects the default icon; otherwise the value must start with
        /// ../../, which is removed.
        /// </summary>
        public string ElseImage { get; set; }
        public string ElseDescription { get; set; }
        /// <summary>
        /// Evaluated in list order; the first If whose conditions hold decides the result.
        /// </summary>
        public List<If> Ifs { get; set; }
    }

    public class If
    {
        public string IfImage { get; set; }
        public string IfDescription { get; set; }
        /// <summary>
        /// and joins the conditions with &amp;&amp;; any other value joins them with ||.
        /// </summary>
        public string ConditionType { get; set; }
        public List<Condition> Conditions { get; set; }
    }

    public class Condition
    {
        public string Left { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Field makes Right a field name, quoted as given. Any other value lets GetRight treat
        /// Right as a keyword, an expression or a literal.
        /// </summary>
        public string CompareType { get; set; }
        /// <summary>
        /// Names a helper of d365Icons, and unknown names emit TRUE instead of a call. Together
        /// with Type it decides whether GetType appends Text.
        /// </summary>
        public string Operator { get; set; }
        public string Right { get; set; }
    }

    // API v2 types
    public class ViewV2
    {
        public int ViewNumber { get; set; }
        public string OwnerId { get; set; }
        public string ViewId { get; set; }
        public string ViewType { get; set; }
        public string EntityName { get; set; }
        public int SchemaVersion { get; set; } = 2;
        /// <summary>
        /// Starts empty, so a view built without rows produces no functions and an empty return
        /// object.
        /// </summary>
        public List<RowV2> Rows { get; set; } = new List<RowV2>();
    }

    public abstract class RowV2
    {
        public bool Use { get; set; }
        public string Column { get; set; }
        /// <summary>
        /// Read-only and fixed by each subclass. The generator casts on it, so a subclass must
        /// return the value that matches its type.
        /// </summary>
        public abstract bool Custom { get; }
    }

    public class RowLegacyV2 : RowV2
    {
        public override bool Custom { get { return false; } }
        /// <summary>
        /// These defaults mean a legacy row built without values emits no if blocks and the default
        /// else icon.
        /// </summary>
        public string ElseImage { get; set; } = string.Empty;
        public string ElseDescription { get; set; } = string.Empty;
        public List<If> Ifs { get; set; } = new List<If>();
    }

    public class RowCustomV2 : RowV2
    {
        public override bool Custom { get { return true; } }
        public CustomConditionV1 CustomCondition { get; set; } = new CustomConditionV1();
    }

    public class CustomConditionV1
    {
        /// <summary>
        /// GetCustomFunction accepts only ApiVersion 1 and a non-null Description.
        /// </summary>
        public int ApiVersion { get; set; } = 1;
        /// <summary>
        /// Must be canonical padded Base64 of UTF-8 text; the decoded text becomes the body of the
        /// generated custom function.
        /// </summary>
        public string SourceBase64 { get; set; } = string.Empty;
        /// <summary>
        /// The default passes the required ../../ prefix check.
        /// </summary>
        public string Image { get; set; } = "../../pl_/i/1/1.svg";
        public string Description { get; set; } = string.Empty;
    }

    public class OutputForceSaveAll
    {
        public string Status { get; set; }
        /// <summary>
        /// Starts empty and collects one result entry per data and script resource pair.
        /// </summary>
        public List<ForceSaveResourceResult> Resources { get; set; } = new List<ForceSaveResourceResult>();
    }

    public class ForceSaveResourceResult
    {
        public string DataResource { get; set; }
        public string ScriptResource { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }

    public class InputForceSaveAll
    {
        public string KEY1 { get; set; }
        public string KEY2 { get; set; }
    }

    public class InputRemoveActiveLayer
    {
        public string ViewId { get; set; } = string.Empty;
        public string ViewType { get; set; } = string.Empty;
        public string EntityName { get; set; } = string.Empty;
    }

    public class OutputRemoveActiveLayer
    {
        public string Status { get; set; }
    }

    /// <summary>
    /// Represents savedquery row values.
    /// The key/value list preserves Dataverse attribute names such as fetchxml.
    /// </summary>
    public class LayerSavedQuery
    {
        public string LogicalName { get; set; }
        public string Id { get; set; }
        public List<AttributeItem> Attributes { get; set; }
        public object EntityState { get; set; }
        public List<FormattedValueItem> FormattedValues { get; set; }
        public List<object> RelatedEntities { get; set; }
        public object RowVersion { get; set; }
        public List<object> KeyAttributes { get; set; }
    }

    /// <summary>
    /// Represents one loaded attribute from a Dataverse entity row.
    /// </summary>
    public class AttributeItem
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Represents one formatted attribute value returned by Dataverse.
    /// </summary>
    public class FormattedValueItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public static class SourceBase64Codec
    {
        /// <summary>
        /// No preamble, and invalid input throws instead of being replaced with a substitute
        /// character.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Null throws, and a string containing an unpaired surrogate throws from the strict
        /// encoder.
        /// </summary>
        public static string Encode(string source) { if (source == null) throw new ArgumentNullException("source"); return Convert.ToBase64String(StrictUtf8.GetBytes(source)); }
        public static string Decode(string sourceBase64)
        {
            if (sourceBase64 == null) throw new ArgumentNullException("sourceBase64");
            // FromBase64String throws FormatException for characters outside the alphabet or a
            // wrong length.
            byte[] bytes = Convert.FromBase64String(sourceBase64);
            // Re-encoding must reproduce the input exactly. This rejects whitespace, which
            // FromBase64String would skip, and non-zero unused bits: QR== decodes to the same byte
            // as QQ== but re-encodes as QQ==, so it is refused.
            if (Convert.ToBase64String(bytes) != sourceBase64) throw new FormatException("SourceBase64 must be canonical padded Base64 without whitespace.");
            // Invalid UTF-8 throws rather than becoming replacement characters.
            return StrictUtf8.GetString(bytes);
        }
    }

}
