/*
 * Checks the handlers that guard entry to the editor and fill its pickers: who passes
 * GlobalOnLoad, and which views and tables are offered as HTML option lists. It also checks
 * removal of the unmanaged layer on a view. Names changed through Host.Seed(text, replacement)
 * show that quotes and angle brackets come back as entities in both the title and the text.
 */
using System.Text.Json.Nodes;

namespace RALDEVEL.D365IconsAndTooltips.Tests;

public class HandlerTests
{
    /// <summary>
    /// Sends LoadView as the given user and returns only its HtmlOptions string. Permission is sent
    /// as null unless given.
    /// </summary>
    private static string Options(Dataverse.Organization organization, string user, string viewType, string permission = null) =>
        (string)organization.RunJson(user, "LoadView", new JsonObject { ["EntityName"] = "account", ["ViewType"] = viewType, ["Permission"] = permission }.ToJsonString())["HtmlOptions"];

    [Fact]
    public void GlobalOnLoad_LetsSystemAdministratorsIn()
    {
        var organization = Host.Seed();
        Assert.Equal("{\"IsSystemOrCustomizer\":true,\"AccessDenied\":false}", organization.Run("admin", "GlobalOnLoad", "{}"));
        Assert.Equal("{\"IsSystemOrCustomizer\":false,\"AccessDenied\":true}", organization.Run("user", "GlobalOnLoad", "{}"));
    }

    [Fact]
    public void LoadView_ListsTheTablesListViewsByName()
    {
        Assert.Equal("<option value='30000000-0000-0000-0000-000000000001' title='Active Accounts'>Active Accounts</option>"
            + "<option value='30000000-0000-0000-0000-000000000002' title='My Active Accounts'>My Active Accounts</option>",
            Options(Host.Seed(), "admin", "savedquery"));
        Assert.Equal("<option value='40000000-0000-0000-0000-000000000001' title='Sam&apos;s &lt;b&gt;'>Sam&apos;s &lt;b&gt;</option>",
            Options(Host.Seed("My Retail Accounts", "Sam's <b>"), "user", "userquery"));
    }

    [Fact]
    public void LoadView_KeepsOnlyViewsTheCallerCanReadOrWithWriteChange()
    {
        var organization = Host.Seed();
        var personal = "<option value='40000000-0000-0000-0000-000000000001' title='My Retail Accounts'>My Retail Accounts</option>";
        // The user sees their own personal view with or without Write. The admin owns no personal
        // view, and the user cannot write system views. An unknown view type lists nothing.
        Assert.Equal(personal, Options(organization, "user", "userquery"));
        Assert.Equal(personal, Options(organization, "user", "userquery", "Write"));
        Assert.Equal("", Options(organization, "admin", "userquery"));
        Assert.Equal("", Options(organization, "user", "savedquery", "Write"));
        Assert.Contains("My Active Accounts", Options(organization, "admin", "savedquery", "Write"));
        Assert.Equal("", Options(organization, "admin", "queryother"));
    }

    [Fact]
    public void LoadEntities_ListsTheTablesThatHaveListViews()
    {
        Assert.Equal("{\"HtmlOptions\":\"<option value='account' title='Account'>Account</option><option value='contact' title='Contact'>Contact</option>\"}",
            Host.Seed().Run("admin", "LoadEntities", "{}"));
        Assert.Contains("<option value='contact' title='Contact&apos;s &lt;b&gt;'>Contact&apos;s &lt;b&gt;</option>",
            (string)Host.Seed("\"Contact\"", "\"Contact's <b>\"").RunJson("admin", "LoadEntities", "{}")["HtmlOptions"]);
    }

    [Fact]
    public void RemoveActiveLayer_DropsTheUnmanagedLayerOnce()
    {
        var organization = Host.Seed();
        var view = Host.SystemView(Host.ManagedView);
        // This save first makes an unmanaged change to the view, so there is a layer to remove.
        organization.Run("admin", "Save", Host.View(Host.ManagedView, "savedquery", Host.Row("statuscode", "Status", "equals", "1", "../../pl_/i/1/2.svg")));

        Assert.Equal("{\"Status\":\"ok\"}", organization.Run("admin", "RemoveActiveLayer", view));
        // After removal the view's columns load again and no managed-view warning is shown.
        var output = organization.RunJson("admin", "WindowOnLoad", view);
        Assert.Equal("", (string)output["ManagedViewMessage"]);
        Assert.Contains("Annual Revenue", (string)output["HtmlSelectViewFields"]);
        // With the layer already gone, a second removal reports fail.
        Assert.Equal("{\"Status\":\"fail\"}", organization.Run("admin", "RemoveActiveLayer", view));
    }
}
