/*
 * Checks saving view rules: the stored data.xml, the generated javascript.js, solution components
 * and layout cells pointing at the script. It also covers validation, personal views, regenerating
 * every script, and ViewConfigurationCodec's reading, writing and merging. One data.xml and one
 * javascript.js per owner folder and table hold every view saved there. Each view is numbered so
 * its functions get distinct names.
 */
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using RALDEVEL.D365IconsAndTooltips.CustomAction;

namespace RALDEVEL.D365IconsAndTooltips.Tests;

public class SaveTests
{
    private static readonly string IndustryRow = Host.Row("industrycode", "Picklist", "equals", "3", "../../pl_/i/1/7.svg");
    private static readonly string StatusRow = Host.Row("statuscode", "Status", "equals", "1", "../../pl_/i/1/2.svg");

    [Fact]
    public void Save_StoresTheRulesWritesTheScriptAndPointsTheCellsAtIt()
    {
        var organization = Host.Seed();
        var output = organization.RunJson("admin", "Save", Host.View(Host.ActiveAccounts, "savedquery", IndustryRow));

        Assert.Equal("ok", (string)output["Status"]);
        var views = JsonNode.Parse(organization.Content(Host.SystemFolder + "data.xml"))!.AsArray();
        // View ids are stored upper-case.
        Assert.Equal(Host.ActiveAccounts.ToUpper(), (string)views.Single()!["ViewId"]);
        var script = organization.Content(Host.SystemFolder + "javascript.js");
        // A function name joins the view number, the view id without dashes and the column. View 1
        // on industrycode therefore gives _1_30000000000000000000000000000001_industrycode.
        Assert.Contains("const _1_30000000000000000000000000000001_industrycode = function", script);
        var components = organization.Rows("solutioncomponent").Select(c => c.GetAttributeValue<Guid>("objectid").ToString()).ToList();
        Assert.Contains((string)output["WebResourceIdData"], components);
        Assert.Contains((string)output["WebResourceIdIcon"], components);
        var layout = organization.Service().Retrieve("savedquery", Guid.Parse(Host.ActiveAccounts), new Microsoft.Xrm.Sdk.Query.ColumnSet("layoutxml")).GetAttributeValue<string>("layoutxml");
        // The cell points at that function, qualified by the _d365icons_account_ object, and at
        // the folder's script as its web resource.
        Assert.Contains("<cell name=\"industrycode\" width=\"150\" imageproviderfunctionname=\"_d365icons_account_._1_30000000000000000000000000000001_industrycode\" imageproviderwebresource=\"$webresource:" + Host.SystemFolder + "javascript.js\" />", layout);

        // Saving a second view into the same folder keeps the first view's function and adds one
        // numbered 2.
        organization.Run("admin", "Save", Host.View(Host.ManagedView, "savedquery", StatusRow));
        script = organization.Content(Host.SystemFolder + "javascript.js");
        Assert.Contains("_1_30000000000000000000000000000001_industrycode", script);
        Assert.Contains("_2_30000000000000000000000000000002_statuscode", script);
    }

    [Fact]
    public void WindowOnLoad_ReturnsSavedRulesAndWarnsOfAChangedManagedView()
    {
        var organization = Host.Seed();
        organization.Run("admin", "Save", Host.View(Host.ManagedView, "savedquery", StatusRow));
        var output = organization.RunJson("admin", "WindowOnLoad", Host.SystemView(Host.ManagedView));

        var rules = JsonNode.Parse((string)output["Json"]!)!;
        Assert.Equal(1, (int)rules["ViewNumber"]!);
        Assert.Equal("statuscode", (string)rules["Rows"]![0]!["Column"]);
        // After a save, this seeded view reports that its managed form has been changed.
        Assert.StartsWith("This managed view has been updated", (string)output["ManagedViewMessage"]);
    }

    [Fact]
    public void Save_OfAPersonalView_WritesUnderTheOwnersFolderAndOnlyForTheOwner()
    {
        var organization = Host.Seed();
        var row = Host.Row("name", "String", "beginswith", "Contoso", "../../pl_/i/1/4.svg");
        Assert.Equal("ok", (string)organization.RunJson("user", "Save", Host.View(Host.PersonalView, "userquery", row))["Status"]);
        // A personal view writes under its owner's id without dashes, and the script variable is
        // named after the same id.
        Assert.Contains("var _d365icons_account_10000000000000000000000000000003 = ", organization.Content("pl_/d365icons/10000000000000000000000000000003/account/javascript.js"));

        var error = Assert.Throws<InvalidPluginExecutionException>(() => organization.Run("admin", "Save", Host.View(Host.PersonalView, "userquery", row)));
        // The admin cannot see the user's personal view, so the save throws.
        Assert.Contains("not found or is not accessible", error.Message);
    }

    [Fact]
    public void Save_WithAnEnabledColumnMissingFromTheLayout_WritesNothing()
    {
        var organization = Host.Seed();
        var error = Assert.Throws<InvalidPluginExecutionException>(() =>
            organization.Run("admin", "Save", Host.View(Host.ActiveAccounts, "savedquery", Host.Row("telephone1", "String", "containsdata", "", "../../pl_/i/1/2.svg"))));
        Assert.Equal("The enabled column 'telephone1' is not present in the view layout. Reload and try again.", error.Message);
        // The check runs before anything is written, so no data.xml exists afterwards.
        Assert.Null(organization.Content(Host.SystemFolder + "data.xml"));
    }

    [Fact]
    public void SaveAllLayoutXml_RegeneratesEachScriptAndReportsAMissingOne()
    {
        var organization = Host.Seed();
        organization.Run("admin", "Save", Host.View(Host.ActiveAccounts, "savedquery", IndustryRow));
        organization.Run("user", "Save", Host.View(Host.PersonalView, "userquery", Host.Row("name", "String", "containsdata", "", "../../pl_/i/1/4.svg")));

        var output = organization.RunJson("admin", "SaveAllLayoutXml", "{}");
        // There is one entry per stored script: the system folder first, then the personal view's
        // folder.
        Assert.Equal(new[] { "updated", "updated" }, output["Resources"]!.AsArray().Select(r => (string)r!["Status"]));

        var script = organization.Rows("webresource").Single(r => r.GetAttributeValue<string>("name") == Host.SystemFolder + "javascript.js");
        organization.Service().Delete("webresource", script.Id);
        output = organization.RunJson("admin", "SaveAllLayoutXml", "{}");
        Assert.Equal("fail", (string)output["Status"]);
        // A deleted script is reported missing and makes the overall status fail, while the other
        // script still updates.
        Assert.Equal(new[] { "missing", "updated" }, output["Resources"]!.AsArray().Select(r => (string)r!["Status"]));
    }

    [Fact]
    public void Codec_ReadsCustomAndLegacyRowsIncludingRowsStoredBeforeSchemaVersion2()
    {
        var custom = new RowCustomV2 { Use = true, Column = "name", CustomCondition = new CustomConditionV1 { SourceBase64 = SourceBase64Codec.Encode("return true;"), Description = "d" } };
        var legacy = new RowLegacyV2 { Use = true, Column = "statuscode", ElseImage = "../../pl_/i/1/3.svg", Ifs = { new If { ConditionType = "or", Conditions = new List<Condition> { new Condition { Left = "statuscode", Operator = "equals", Right = "1" } } } } };
        // ReadResource must return each written row as its own subtype, custom or legacy.
        var written = ViewConfigurationCodec.WriteView(new ViewV2 { ViewId = "V", Rows = { custom, legacy } });

        var rows = ViewConfigurationCodec.ReadResource("[" + written + "]").Single().Rows;
        var readCustom = Assert.IsType<RowCustomV2>(rows[0]);
        Assert.Equal("return true;", SourceBase64Codec.Decode(readCustom.CustomCondition.SourceBase64));
        var readLegacy = Assert.IsType<RowLegacyV2>(rows[1]);
        Assert.Equal("1", readLegacy.Ifs[0].Conditions[0].Right);
        Assert.Equal("../../pl_/i/1/3.svg", readLegacy.ElseImage);

        // A view stored without SchemaVersion reads its row as legacy and keeps its ViewNumber.
        var old = ViewConfigurationCodec.ReadResource("[{\"ViewNumber\":4,\"ViewId\":\"V\",\"Rows\":[{\"Use\":true,\"Column\":\"name\",\"Ifs\":[]}]}]").Single();
        Assert.Equal(4, old.ViewNumber);
        Assert.IsType<RowLegacyV2>(Assert.Single(old.Rows));
        // A top-level object where an array is expected throws.
        Assert.ThrowsAny<Exception>(() => ViewConfigurationCodec.ReadResource("{\"Rows\":[]}"));
    }

    [Fact]
    public void Codec_MergeReplacesAStoredViewKeepingItsNumberAndNumbersANewOne()
    {
        var owner = Guid.NewGuid();
        InputSave Input(string id) => new() { ViewId = id, ViewType = "savedquery", EntityName = "account" };
        // The braced id and the later plain id match, so the third merge replaces view 1 instead
        // of adding a view.
        var content = ViewConfigurationCodec.Merge("[]", "{\"Rows\":[]}", Input("{" + Host.ActiveAccounts + "}"), owner);
        content = ViewConfigurationCodec.Merge(content, "{\"Rows\":[]}", Input(Host.ManagedView), owner);
        // The incoming ViewId and ViewNumber are overridden. The id comes from the input, number 1
        // is kept, and the owner and SchemaVersion 2 are set by the merge.
        content = ViewConfigurationCodec.Merge(content, "{\"ViewId\":\"other\",\"ViewNumber\":9,\"Rows\":[" + StatusRow + "]}", Input(Host.ActiveAccounts), owner);

        var views = ViewConfigurationCodec.ReadResource(content);
        Assert.Equal(new[] { 1, 2 }, views.Select(v => v.ViewNumber));
        Assert.Equal(Host.ActiveAccounts.ToUpper(), views[0].ViewId);
        Assert.Equal(owner, Guid.Parse(views[0].OwnerId));
        Assert.Equal(2, views[0].SchemaVersion);
        Assert.Equal("statuscode", Assert.Single(views[0].Rows).Column);
        // An empty rules string leaves the content unchanged.
        Assert.Equal(content, ViewConfigurationCodec.Merge(content, "", Input(Host.ActiveAccounts), owner));
    }
}
