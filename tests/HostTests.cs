/*
 * Checks plug-in plumbing shared by all features: the AI key encryption round trip, the
 * WindowOnLoad payload that fills the editor, and PublishXml. It also checks that unknown
 * functions and calls from the wrong pipeline stage are refused. WindowOnLoad's fields are
 * themselves HTML strings or serialized JSON, so each is parsed or searched on its own.
 */
using Microsoft.Xrm.Sdk;
using RALDEVEL.D365IconsAndTooltips.CustomAction;

namespace RALDEVEL.D365IconsAndTooltips.Tests;

public class HostTests
{
    [Fact]
    public void AiKeyProtection_RoundTripsAndReadsCorruptValuesAsEmpty()
    {
        var stored = Helper.EncryptAiApiKey("sk-secret");
        // The stored form differs from the plain key, yet decrypts back to it.
        Assert.NotEqual("sk-secret", stored);
        Assert.Equal("sk-secret", Helper.DecryptAiApiKey(stored));
        // Decryption does not throw on bad input. Text that is not base64, and three arbitrary
        // bytes, both read as empty.
        Assert.Equal("", Helper.DecryptAiApiKey("not base64!"));
        Assert.Equal("", Helper.DecryptAiApiKey(Convert.ToBase64String(new byte[] { 1, 2, 3 })));
    }

    [Fact]
    public void WindowOnLoad_ShowsTheViewColumnsChoicesCollectionsAndLegacyRules()
    {
        var organization = Host.Seed();
        var input = Host.SystemView(Host.ActiveAccounts);
        var output = organization.RunJson("admin", "WindowOnLoad", input);

        var fields = (string)output["HtmlSelectViewFields"]!;
        // The first option is the primary name column marked (Primary Name), and each option
        // carries its datatype. Columns reached through the primary contact come last with a c.
        // prefix.
        Assert.StartsWith("<option value='name' title='Account Name (Primary Name)' datatype='String'>", fields);
        Assert.EndsWith("<option value='c.emailaddress1' title='Email (Primary Contact)' datatype='String'>Email (Primary Contact)</option>", fields);
        Assert.True(fields.IndexOf("'statuscode'") < fields.IndexOf("'industrycode'"));
        // Choice lists are keyed by logical name, and each one is an HTML options string.
        // Two-option columns such as donotemail are included.
        var choices = System.Text.Json.Nodes.JsonNode.Parse((string)output["HtmlSelectOptionSetFields"]!)!;
        Assert.Contains("<option value='3' title='Retail'>Retail</option>", (string)choices["industrycode"]!);
        Assert.Contains("<option value='1' title='Do Not Allow'>", (string)choices["donotemail"]!);
        Assert.Equal("Extra Icons", (string)System.Text.Json.Nodes.JsonNode.Parse((string)output["IconCollections"]!)!.AsArray().Last()!["Name"]);
        // The seed already holds a legacy rule for this view, returned in Json with its condition
        // and else icon.
        var rules = System.Text.Json.Nodes.JsonNode.Parse((string)output["Json"]!)!;
        Assert.Equal("statuscode", (string)rules["Rows"]![0]!["Column"]);
        Assert.Equal("1", (string)rules["Rows"]![0]!["Ifs"]![0]!["Conditions"]![0]!["Right"]);
        Assert.Equal("../../pl_/i/1/6.svg", (string)rules["Rows"]![0]!["ElseImage"]);
        Assert.True((bool)output["IsSystemAdmin"]!);
        Assert.Equal("", (string)output["ManagedViewMessage"]);
        // A plain user gets the payload but is not flagged as a system administrator.
        Assert.False((bool)organization.RunJson("user", "WindowOnLoad", input)["IsSystemAdmin"]!);

        // Renamed labels show the escaping: an apostrophe becomes &apos;, angle brackets become
        // &lt; and &gt;, and an ampersand becomes &amp;.
        var marked = (string)Host.Seed("\"Industry\"", "\"Industry's <i>code</i>\"").RunJson("admin", "WindowOnLoad", input)["HtmlSelectViewFields"]!;
        Assert.Contains("<option value='industrycode' title='Industry&apos;s &lt;i&gt;code&lt;/i&gt;' datatype='Picklist'>Industry&apos;s &lt;i&gt;code&lt;/i&gt;</option>", marked);
        var choice = (string)Host.Seed("\"Retail\"", "\"R&D <None>\"").RunJson("admin", "WindowOnLoad", input)["HtmlSelectOptionSetFields"]!;
        Assert.Contains("<option value='3' title='R&amp;D &lt;None&gt;'>R&amp;D &lt;None&gt;</option>", choice);
    }

    [Fact]
    public void PublishXml_PublishesEachGivenWebResourceAndTable()
    {
        var organization = Host.Seed();
        // Value1 carries a web resource id and Value3 a table. Each becomes its own
        // importexportxml publish, in that order.
        Assert.Equal("{\"Status\":\"ok\"}", organization.Run("admin", "PublishXml", "{\"Value1\":\"60000000-0000-0000-0000-000000000001\",\"Value3\":\"account\"}"));
        Assert.Equal(new[]
        {
            "<importexportxml><webresources><webresource>60000000-0000-0000-0000-000000000001</webresource></webresources></importexportxml>",
            "<importexportxml><entities><entity>account</entity></entities></importexportxml>",
        }, organization.Published);
    }

    [Fact]
    public void UnknownFunction_IsRefused()
    {
        var error = Assert.Throws<InvalidPluginExecutionException>(() => Host.Seed().Run("admin", "Nothing", "{}"));
        Assert.Equal("NOT FOUND the function name: Nothing", error.Message);
    }

    [Fact]
    public void CallOutsideTheRegistration_IsRefused()
    {
        var organization = Host.Seed();
        var call = new Dataverse.PluginCall(organization, organization.Users["admin"], "GlobalOnLoad", "{}");
        // A stage other than the one the plug-in accepts makes Execute throw, even for a valid
        // function run as the admin.
        call.Context.Stage = 20;
        Assert.Throws<InvalidPluginExecutionException>(() => new HttpServices().Execute(call));
    }
}
