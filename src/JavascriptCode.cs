/*
 * Builds the text of a JavaScript module that works out an icon and tooltip for each configured
 * grid column. Generator wraps an embedded script in an immediately invoked function assigned to a
 * global variable. It then appends one generated function per used row and ends with a return
 * object that lists those functions by name. GetFunctions, GetCustomFunction and both GetReturn
 * overloads build each function name the same way, so the returned object names only functions
 * that were emitted. Each generated function takes a row as a JSON string plus a language, and
 * returns a two-element array of image path and tooltip text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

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
    public static class JavascriptCode
    {
        private const string NEW_LINE = "\r\n";
        private const string TAB = "\t";
        private const string SPACE = " ";
        /// <summary>
        /// Attribute type names checked by GetType; only these four get a Text variant for
        /// operators other than the value-equality ones.
        /// </summary>
        private const string PICKLIST = "Picklist";
        private const string STATE = "State";
        private const string STATUS = "Status";
        private const string BOOLEAN = "Boolean";

        /// <summary>
        /// The variable name gains the user id only for personal views (ViewType userquery), so
        /// each user's personal view script gets its own global. For example, a system view of
        /// account yields _d365icons_account_ with a trailing underscore. views[0] is read, so the
        /// list must not be empty.
        /// </summary>
        public static string Generator(IOrganizationService serviceAdmin, IOrganizationService serviceUser, List<View> views, string entityName, ITracingService tracing, string KEY1, string KEY2, Guid UserId, bool isLicensed)
        {
            //Code javascript
            string JAVASCRIPT_CODE = string.Empty;
            // UserId is written in upper-case D format and then stripped of hyphens, leaving 32
            // hex characters.
            string guidUser = views[0].ViewType == "userquery" ? FormatGuid(UserId.ToString("D").ToUpper()) : string.Empty;
            JAVASCRIPT_CODE += "//@ts-check" + NEW_LINE;
            JAVASCRIPT_CODE += "var _d365icons_" + entityName + "_" + guidUser + " = (function () {" + NEW_LINE;
            // The embedded script text is inserted verbatim inside the function body, ahead of the
            // generated functions.
            JAVASCRIPT_CODE += Helper.GetEmbeddedResource("PL.D365IconsAndTooltips.CustomAction.code.js");
            JAVASCRIPT_CODE += NEW_LINE;
            JAVASCRIPT_CODE += GetFunctions(serviceAdmin, views, isLicensed);
            JAVASCRIPT_CODE += GetReturn(views);
            JAVASCRIPT_CODE += "})();";
            return JAVASCRIPT_CODE;
        }

        // API v2 writer
        public static string Generator(IOrganizationService serviceAdmin, IOrganizationService serviceUser,
            List<ViewV2> views, string entityName, ITracingService tracing, string KEY1, string KEY2, Guid UserId, bool isLicensed)
        {
            // Rows are emitted in view order and then row order, the same order GetReturn walks,
            // and unused rows produce nothing in either place. Custom rows get a hand-written
            // body; legacy rows are wrapped in a one-row View so the legacy writer can be reused.
            if (views == null || views.Count == 0) throw new ArgumentException("At least one view is required.", "views");

            string guidUser = views[0].ViewType == "userquery" ? FormatGuid(UserId.ToString("D").ToUpper()) : string.Empty;
            var sb = new System.Text.StringBuilder();
            sb.Append("//@ts-check\r\nvar _d365icons_" + entityName + "_" + guidUser + " = (function () {\r\n");
            sb.Append(Helper.GetEmbeddedResource("PL.D365IconsAndTooltips.CustomAction.code.js"));
            sb.Append(NEW_LINE);

            foreach (var view in views)
            {
                foreach (var row in view.Rows)
                {
                    if (!row.Use) continue;

                    // Custom is fixed by the subclass, so the casts below match the row's runtime
                    // type.
                    if (row.Custom)
                        sb.Append(GetCustomFunction(view, (RowCustomV2)row, isLicensed));
                    else
                    {
                        // The wrapper View carries only ViewNumber and ViewId, the two parts of
                        // the function name besides the column, so GetFunctions emits exactly the
                        // name that GetReturn lists.
                        var legacy = (RowLegacyV2)row;
                        var oldView = new View
                        {
                            ViewNumber = view.ViewNumber,
                            ViewId = view.ViewId,
                            Rows = new List<Row>
                            {
                                new Row
                                {
                                    Use = legacy.Use,
                                    Column = legacy.Column,
                                    Ifs = legacy.Ifs,
                                    ElseImage = legacy.ElseImage,
                                    ElseDescription = legacy.ElseDescription
                                }
                            }
                        };
                        sb.Append(GetFunctions(serviceAdmin, new List<View> { oldView }, isLicensed));
                    }
                }
            }

            sb.Append(GetReturn(views));
            sb.Append("})();");
            return sb.ToString();
        }

        /// <summary>
        /// Emits two functions. _custom_&lt;name&gt; holds the decoded user logic followed by
        /// return false. _&lt;name&gt; parses the row JSON and returns the configured image and
        /// tooltip only when the custom function returns exactly true. Any other result, including
        /// a truthy non-boolean, gives the fixed fallback path and an empty tooltip.
        /// </summary>
        private static string GetCustomFunction(ViewV2 view, RowCustomV2 row, bool isLicensed)
        {
            var custom = row.CustomCondition;
            // These checks throw before anything is appended, so a bad row aborts the whole
            // generation rather than leaving a partial function.
            if (custom == null || custom.ApiVersion != 1 || custom.Description == null)
                throw new ArgumentException("CustomCondition API1 and tooltip text are required.");
            // Ordinal comparison keeps the prefix check exact; the six-character prefix is cut off
            // before the path is emitted.
            if (custom.Image == null || !custom.Image.StartsWith("../../", StringComparison.Ordinal))
                throw new ArgumentException("Custom icon must start with ../../.");

            // Throws for Base64 that is not canonical or for bytes that are not valid UTF-8; see
            // SourceBase64Codec.
            string logic = SourceBase64Codec.Decode(custom.SourceBase64);
            // Example: ViewNumber 2, ViewId 1a2b-3c and column parent.name give
            // 2_1a2b3c_parent_name, so the functions are _custom_2_1a2b3c_parent_name and
            // _2_1a2b3c_parent_name.
            string fn = string.Format("{0}_{1}_{2}", view.ViewNumber, FormatGuid(view.ViewId), SafeJsName(row.Column));
            string customFn = "_custom_" + fn;
            // Serializing as JSON strings emits image and tooltip as double-quoted literals, not
            // the template literals the legacy writer uses.
            string img = SimpleJson.SerializeObject(custom.Image.Substring("../../".Length));
            string desc = SimpleJson.SerializeObject(custom.Description);
            var sb = new System.Text.StringBuilder();

            sb.Append("\tfunction " + customFn + "(row, language) {\r\n");
            sb.Append(logic);
            sb.Append("\r\n\t\treturn false;\r\n\t}\r\n");
            sb.Append("\tconst _" + fn + " = function (data, language) {\r\n");
            // When unlicensed, the function first calls d365Icons?.status(). If that is falsy, or
            // d365Icons is missing and the optional call yields undefined, it returns a fixed icon
            // with an empty tooltip.
            if (!isLicensed) sb.Append("\t\tif (!d365Icons?.status()) return [`pl_/i/1/1.svg`, ``];\r\n");
            sb.Append("\t\tconst row = JSON.parse(data);\r\n");
            sb.Append("\t\tif (" + customFn + "(row, language) === true) return [" + img + ", " + desc + "];\r\n");
            sb.Append("\t\treturn [\"pl_/i/1/0.svg\", \"\"];\r\n\t};\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Lists the same names the writers emit, one per used row, each followed by a comma and
        /// line break.
        /// </summary>
        private static string GetReturn(List<ViewV2> views)
        {
            var sb = new System.Text.StringBuilder("\treturn {\r\n");
            foreach (var view in views)
                foreach (var row in view.Rows)
                    if (row.Use)
                        sb.Append(string.Format("\t\t_{0}_{1}_{2},{3}", view.ViewNumber, FormatGuid(view.ViewId), SafeJsName(row.Column), NEW_LINE));
            // TrimEnd strips the last entry's comma and line break. With no used rows it strips
            // only the line break after the brace, leaving an empty object.
            return sb.ToString().TrimEnd(',', '\r', '\n') + "\r\n\t};\r\n";
        }

        /// <summary>
        /// Writes one function expression per used row. Each If becomes an if block returning its
        /// image and tooltip, tested in list order so the first matching If wins. When none match,
        /// the else image or a fixed default with an empty tooltip is returned.
        /// </summary>
        private static string GetFunctions(IOrganizationService serviceAdmin, List<View> views, bool isLicensed)
        {
            string JAVASCRIPT_CODE = string.Empty;
            for (int i = 0; i < views.Count; i++)
            {
                View view = views[i];

                for (int j = 0; j < view.Rows.Count; j++)
                {
                    Row row = view.Rows[j];
                    if (row.Use)
                    {

                        // The doubled braces emit a literal {, and SPACE fills placeholders 3 to
                        // 7, giving const _name = function (data, language) {.
                        JAVASCRIPT_CODE += string.Format("\tconst _{0}_{1}_{2}{3}={4}function{5}(data,{6}language){7}{{{8}", view.ViewNumber, FormatGuid(view.ViewId), SafeJsName(row.Column), SPACE, SPACE, SPACE, SPACE, SPACE, NEW_LINE);
                        if (!isLicensed)
                        {
                            JAVASCRIPT_CODE += "\t\tif (!d365Icons?.status()) return [`pl_/i/1/1.svg`, ``];\r\n";
                        }
                        JAVASCRIPT_CODE += "\t\tconst json = JSON.parse(data);\r\n";

                        for (int k = 0; k < row.Ifs.Count; k++)
                        {
                            If _if = row.Ifs[k];
                            // ConditionType and joins conditions with &&; any other value,
                            // including null, joins them with ||.
                            string operation = _if.ConditionType == "and" ? SPACE + "&&" + NEW_LINE : SPACE + "||" + NEW_LINE;
                            JAVASCRIPT_CODE += "\t\tif (" + NEW_LINE;
                            foreach (Condition item in _if.Conditions)
                            {
                                // Each condition becomes a call to the operator's helper with the
                                // parsed row, the left field name, the right operand from
                                // GetRight, the type from GetType and the compare type. Text
                                // arguments are escaped for template literals.
                                JAVASCRIPT_CODE += TAB + TAB + TAB + GetFunctionOk(item.Operator) + "(json, `" + SafeJsTemplateLiteralString(item.Left) + "`, " + GetRight(item.Right, item.CompareType) + ", `" + SafeJsTemplateLiteralString(GetType(item.Operator, item.Type)) + "`, `" + SafeJsTemplateLiteralString(item.CompareType) + "`)" + operation;
                            }

                            // TrimEnd removes the joiner after the last condition. It trims the
                            // trailing run of the joiner's characters, which stops at the closing
                            // parenthesis of the last call.
                            JAVASCRIPT_CODE = JAVASCRIPT_CODE.TrimEnd(operation.ToArray());
                            JAVASCRIPT_CODE += NEW_LINE + "\t\t) {" + NEW_LINE;

                            // IfImage must start with the six-character relative prefix, which is
                            // cut off; a shorter value makes Substring throw.
                            JAVASCRIPT_CODE += ("\t\t\t" + "return [`" + SafeJsTemplateLiteralString(_if.IfImage.Substring("../../".Length)) + "`, `" + SafeJsTemplateLiteralString(_if.IfDescription) + "`];" + NEW_LINE);


                            JAVASCRIPT_CODE += "\t\t}" + NEW_LINE;
                        }

                        // ElseImage must not be null; an empty value selects the fixed default
                        // icon with no tooltip.
                        if (row.ElseImage.Length > 0)
                        {
                            JAVASCRIPT_CODE += ("\t\t" + "return [`" + SafeJsTemplateLiteralString(row.ElseImage.Substring("../../".Length)) + "`, `" + SafeJsTemplateLiteralString(row.ElseDescription) + "`];" + NEW_LINE);
                        }
                        else
                        {
                            JAVASCRIPT_CODE += ("\t\t" + "return [`pl_/i/1/0.svg`, ``];" + NEW_LINE);
                        }
                        JAVASCRIPT_CODE += "\t}" + ";" + NEW_LINE;
                    }

                }
            }
            return JAVASCRIPT_CODE;
        }

        /// <summary>
        /// For the four option-like types, equals, doesnotequal, containsvalue and
        /// doesnotcontainvalue keep the type name, and any other operator gets Text appended. For
        /// example, Picklist with beginswith becomes PicklistText, while Picklist with equals stays
        /// Picklist. Other types pass through unchanged.
        /// </summary>
        private static string GetType(string Operator, string type)
        {
            switch (type)
            {
                case STATE:
                    {
                        if (Operator == "equals" || Operator == "doesnotequal" || Operator == "containsvalue" || Operator == "doesnotcontainvalue")
                            return type;
                        else
                            return "StateText";
                    }
                case STATUS:
                    {
                        if (Operator == "equals" || Operator == "doesnotequal" || Operator == "containsvalue" || Operator == "doesnotcontainvalue")
                            return type;
                        else
                            return "StatusText";
                    }
                case BOOLEAN:
                    {
                        if (Operator == "equals" || Operator == "doesnotequal" || Operator == "containsvalue" || Operator == "doesnotcontainvalue")
                            return type;
                        else
                            return "BooleanText";
                    }
                case PICKLIST:
                    {
                        if (Operator == "equals" || Operator == "doesnotequal" || Operator == "containsvalue" || Operator == "doesnotcontainvalue")
                            return type;
                        else
                            return "PicklistText";
                    }
                default:
                    return type;
            }
        }

        /// <summary>
        /// Listed operators map to the member of d365Icons with the same name, called through
        /// optional chaining. Any other operator, including null, yields the identifier TRUE in
        /// place of a helper.
        /// </summary>
        private static string GetFunctionOk(string Operator)
        {
            switch (Operator)
            {
                case "equals":
                case "doesnotequal":
                case "containsdata":
                case "containstext":
                case "doesnotcontaindata":
                case "doesnotcontaintext":
                case "isgreaterthan":
                case "containsvalue":
                case "doesnotcontainvalue":
                case "islessthan":
                case "beginswith":
                case "doesnotbeginwith":
                case "isgreaterthanorequalto":
                case "islessthanorequalto":
                case "endswith":
                case "doesnotendwith":
                    {
                        return "d365Icons?." + Operator;
                    }
                default:
                    return "TRUE";
            }
        }

        private static string GetReturn(List<View> views)
        {
            string JAVASCRIPT_CODE = string.Empty;
            JAVASCRIPT_CODE += "\treturn {" + NEW_LINE;
            for (int i = 0; i < views.Count; i++)
            {
                View view = views[i];
                for (int j = 0; j < view.Rows.Count; j++)
                {
                    if (view.Rows[j].Use)
                    {
                        string runIndex = string.Format("{0}_{1}_{2}", view.ViewNumber, FormatGuid(view.ViewId), SafeJsName(view.Rows[j].Column));
                        JAVASCRIPT_CODE += "\t\t_" + runIndex + ("," + NEW_LINE);
                    }
                }
            }
            JAVASCRIPT_CODE = JAVASCRIPT_CODE.TrimEnd(",\r\n".ToArray()) + NEW_LINE;
            JAVASCRIPT_CODE += "\t};" + NEW_LINE;
            return JAVASCRIPT_CODE;
        }

        /// <summary>
        /// Decides whether the right operand is emitted as a quoted template literal or as bare
        /// script text. A Field compare always quotes the field name. Otherwise blank text becomes
        /// an empty literal, a lone keyword becomes its upper-case identifier, and text containing
        /// ADD_DAYS( is emitted unchanged.
        /// </summary>
        private static string GetRight(string right, string compareType)
        {
            if (compareType == "Field")
            {
                return "`" + SafeJsTemplateLiteralString(right) + "`";
            }
            else
            {
                // right must be non-null here, since Trim is called on it directly.
                if (right.Trim().Length == 0)
                {
                    return "``";
                }
                else
                {
                    List<string> keyWordConditions = new List<string>{"CURRENT_USER"
                                                            ,"TODAY"
                                                            ,"CURRENT_YEAR"
                                                            ,"CURRENT_MONTH"
                                                            ,"CURRENT_DAY"
                                                            ,"CURRENT_HOUR"
                                                            ,"CURRENT_MINUTE"
                                                            ,"MONDAY"
                                                            ,"TUESDAY"
                                                            ,"WEDNESDAY"
                                                            ,"THURSDAY"
                                                            ,"FRIDAY"
                                                            ,"SATURDAY"
                                                            ,"SUNDAY"};

                    // Matching is case-insensitive after trimming, so " today " emits TODAY.
                    if (keyWordConditions.Contains(right.Trim().ToUpper()))
                    {
                        return right.Trim().ToUpper();
                    }

                    // Anything containing ADD_DAYS( passes through exactly as written, with no
                    // escaping or upper-casing.
                    if (right.ToUpper().Contains("ADD_DAYS("))
                    {
                        return right;
                    }

                    // Text holding a keyword is written as an expression only when it is keywords and
                    // numbers joined by arithmetic; any other text is quoted.
                    string token = "(?:" + string.Join("|", keyWordConditions) + @"|[0-9]+(?:\.[0-9]+)?)";
                    // The pattern must cover the whole text: keywords or decimal numbers separated
                    // by + - * / with optional spaces. So current_year - 1 matches, but
                    // current_year - x does not.
                    bool isExpression = Regex.IsMatch(right, @"\A *" + token + @"(?: *[-+*/] *" + token + @")* *\z", RegexOptions.IgnoreCase);
                    // An expression is emitted upper-cased only when it also contains a keyword
                    // other than CURRENT_USER and TODAY, found by case-insensitive substring
                    // search. Example: current_year - 1 becomes CURRENT_YEAR - 1, while today + 1
                    // and 12 both fall through and are quoted.
                    foreach (string item in keyWordConditions)
                    {
                        if (item != "CURRENT_USER" && item != "TODAY")
                        {
                            if (right.ToLower().IndexOf(item?.ToLower()) >= 0 && isExpression)
                            {
                                return right.ToUpper();
                            }
                        }
                    }

                    return "`" + SafeJsTemplateLiteralString(right) + "`";
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled first, so the escapes added afterwards are not doubled again.
        /// Backticks and ${ are escaped so the text cannot end the literal or start an
        /// interpolation, and single quotes are escaped too. Null becomes an empty string.
        /// </summary>
        private static string SafeJsTemplateLiteralString(string value)
        {
            if (value == null) return string.Empty;
            return value
                .Replace("\\", "\\\\")
                .Replace("`", "\\`")
                .Replace("${", "\\${")
                .Replace("'", "\\'");
        }

        /// <summary>
        /// Removes hyphens only and keeps the case, e.g. 1a2b-3c4d becomes 1a2b3c4d.
        /// </summary>
        private static string FormatGuid(string guid)
        {
            return guid.Replace("-", string.Empty);
        }

        /// <summary>
        /// Replaces every character that is not a letter, digit, underscore or dollar sign with an
        /// underscore, e.g. parent.name becomes parent_name. char.IsLetterOrDigit also accepts
        /// non-ASCII letters. column must not be null.
        /// </summary>
        private static string SafeJsName(string column)
        {
            var sb = new StringBuilder(column.Length);
            foreach (char c in column)
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '$' ? c : '_');
            return sb.ToString();
        }
    }
}
