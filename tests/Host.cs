/*
 * Shared test plumbing. Seed loads the organization from the repository's
 * stubs/Dataverse/seed.json, so each call starts from the same state, and the two-argument
 * overload renames a text before loading. Run passes a function name and JSON input through the
 * real HttpServices plug-in as a chosen user. View, Row and Rows build the inputs the Save handler
 * reads. Grid runs a generated script under node.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using RALDEVEL.D365IconsAndTooltips.Dataverse;

namespace RALDEVEL.D365IconsAndTooltips.Tests;

/// <summary>Runs pl_HttpServices as the start does: the plug-in's own HttpServices on the Dataverse stand-in.</summary>
internal static class Host
{
    /// <summary>
    /// Ids of records in seed.json: two account system views and one personal view.
    /// </summary>
    public const string ActiveAccounts = "30000000-0000-0000-0000-000000000001";
    public const string ManagedView = "30000000-0000-0000-0000-000000000002";
    public const string PersonalView = "40000000-0000-0000-0000-000000000001";
    /// <summary>
    /// Web resource folder that holds the data.xml and javascript.js written for account system
    /// views.
    /// </summary>
    public const string SystemFolder = "pl_/d365icons/00000000000000000000000000000000/account/";

    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    /// <summary>
    /// Climbs one folder per call. The trailing slash is trimmed so that GetDirectoryName moves to
    /// the parent rather than only dropping the slash.
    /// </summary>
    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "D365IconsAndTooltips.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    public static Organization Seed() => Organization.Load(Path.Combine(Root, "stubs/Dataverse/seed.json"));

    /// <summary>The seed with one text in it replaced, as display names and view names are entered.</summary>
    public static Organization Seed(string text, string replacement)
    {
        var file = Path.GetTempFileName();
        // Replace changes every occurrence of text. The file lives only long enough to load, and
        // finally deletes it even when loading throws.
        File.WriteAllText(file, File.ReadAllText(Path.Combine(Root, "stubs/Dataverse/seed.json")).Replace(text, replacement));
        try { return Organization.Load(file); } finally { File.Delete(file); }
    }

    public static string Run(this Organization organization, string user, string f, string i)
    {
        // Users is keyed by seed user names such as admin and user. Exceptions from Execute reach
        // the caller, which is how tests assert refusals.
        var call = new PluginCall(organization, organization.Users[user], f, i);
        new CustomAction.HttpServices().Execute(call);
        return call.Output;
    }

    public static JsonNode RunJson(this Organization organization, string user, string f, string i) =>
        JsonNode.Parse(organization.Run(user, f, i))!;

    /// <summary>
    /// A null user gives a service bound to no user.
    /// </summary>
    public static OrganizationService Service(this Organization organization, string user = null) =>
        new(organization, user == null ? null : organization.Users[user]);

    /// <summary>The decoded content of the web resource with that name, or null.</summary>
    public static string Content(this Organization organization, string name)
    {
        var row = organization.Rows("webresource").SingleOrDefault(r => r.GetAttributeValue<string>("name") == name);
        // Web resource content is stored as base64 and decoded here as UTF-8.
        return row == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(row.GetAttributeValue<string>("content")));
    }

    /// <summary>The input that names one system view of account (WindowOnLoad, RemoveActiveLayer).</summary>
    public static string SystemView(string viewId) =>
        "{\"ViewId\":\"" + viewId + "\",\"ViewType\":\"savedquery\",\"EntityName\":\"account\"}";

    /// <summary>
    /// Rows are joined into one string, so Json is a serialized string inside the input, not a
    /// nested object.
    /// </summary>
    public static string View(string viewId, string viewType, params string[] rows) =>
        new JsonObject
        {
            ["ViewId"] = viewId,
            ["ViewType"] = viewType,
            ["EntityName"] = "account",
            ["Json"] = "{\"Rows\":[" + string.Join(",", rows) + "]}",
        }.ToJsonString();

    /// <summary>A legacy row: one rule of one condition, then the else icon.</summary>
    public static string Row(string column, string type, string op, string right, string icon, string compareType = "Value", string elseIcon = "") =>
        Rows(column, elseIcon, (icon, new[] { (column, type, op, right, compareType) }));

    /// <summary>
    /// Builds one enabled, non-custom row. Each rule becomes an and-joined If whose tooltip is "tip
    /// " plus its icon. ElseDescription stays empty when there is no else icon.
    /// </summary>
    public static string Rows(string column, string elseIcon, params (string Icon, (string Left, string Type, string Op, string Right, string CompareType)[] Conditions)[] rules) =>
        new JsonObject
        {
            ["Custom"] = false,
            ["Use"] = true,
            ["Column"] = column,
            ["ElseImage"] = elseIcon,
            ["ElseDescription"] = elseIcon == "" ? "" : "else",
            ["Ifs"] = new JsonArray(rules.Select(rule => (JsonNode)new JsonObject
            {
                ["ConditionType"] = "and",
                ["IfImage"] = rule.Icon,
                ["IfDescription"] = "tip " + rule.Icon,
                ["Conditions"] = new JsonArray(rule.Conditions.Select(c => (JsonNode)new JsonObject
                {
                    ["Left"] = c.Left, ["Type"] = c.Type, ["Operator"] = c.Op, ["Right"] = c.Right, ["CompareType"] = c.CompareType,
                }).ToArray()),
            }).ToArray()),
        }.ToJsonString();

    /// <summary>Runs example/grid.js on a script: the [icon, tooltip] that the function returns for the row.</summary>
    public static string Grid(string script, string function, string row)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, script);
        var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Arguments are the runner script, the temporary script file, the function name, the row
        // JSON and the fixed value 1033.
        foreach (var argument in new[] { Path.Combine(Root, "example/grid.js"), file, function, row, "1033" }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        File.Delete(file);
        // A nonzero exit fails the test, with node's error output as the message.
        Assert.True(process.ExitCode == 0, error);
        return output.Trim();
    }
}
