/*
 * Tests the grid icon script that JavascriptCode.Generator emits by running it through Host.Grid
 * with a row as JSON and checking the answer, a two-item array of image path and description.
 * Script, Rule and When build one view with one column row and its rules, and Holds wraps a single
 * condition into that shape. Each test feeds rows whose plain field carries the display text and
 * whose _Value field carries the raw value.
 */
using RALDEVEL.D365IconsAndTooltips.CustomAction;

namespace RALDEVEL.D365IconsAndTooltips.Tests;

public class ScriptTests
{
    private const string ViewId = "50000000-0000-0000-0000-0000000000AA";
    /// <summary>
    /// Must equal the function name the script gives the column: prefix, entity, view number 1,
    /// ViewId with its dashes removed, then column c, the same pattern the licence test uses for
    /// industrycode.
    /// </summary>
    private const string Function = "_d365icons_account_._1_500000000000000000000000000000AA_c";

    /// <summary>
    /// Wraps the row in a single saved-query view numbered 1 on account, so Function resolves, and
    /// passes licensed unless a test says otherwise.
    /// </summary>
    private static string Script(RowLegacyV2 row, bool isLicensed = true) =>
        JavascriptCode.Generator(null, null, new List<ViewV2> { new() { ViewNumber = 1, ViewId = ViewId, ViewType = "savedquery", Rows = { row } } }, "account", null, null, null, Guid.Empty, isLicensed);

    /// <summary>
    /// The image carries a ../../ prefix, which the script's answer drops, as in pl_/i/1/9.svg.
    /// </summary>
    private static If Rule(string icon, params Condition[] conditions) =>
        new() { ConditionType = "and", IfImage = "../../pl_/i/1/" + icon, IfDescription = icon, Conditions = conditions.ToList() };

    /// <summary>
    /// Defaults compare column c by its raw value.
    /// </summary>
    private static Condition When(string type, string op, string right, string compareType = "Value", string left = "c") =>
        new() { Left = left, Type = type, Operator = op, Right = right, CompareType = compareType };

    /// <summary>Whether the one condition holds for the row, run under node as the grid runs it.</summary>
    private static bool Holds(Condition condition, string row, string page = "")
    {
        // page goes first so a test can define globals such as Xrm before the script reads them.
        var script = page + Script(new RowLegacyV2 { Use = true, Column = "c", Ifs = { Rule("9.svg", condition) } });
        return Host.Grid(script, Function, row) == "[\"pl_/i/1/9.svg\",\"9.svg\"]";
    }

    /// <summary>
    /// No zone offset, so the script reads the text as local time, like DateTime.Now.
    /// </summary>
    private static string Local(DateTime date) => "\"" + date.ToString("yyyy-MM-ddTHH:mm:ss") + "\"";

    [Fact]
    public void GeneratedScript_AnswersTheFirstMatchingRuleThenALaterOneThenTheElseIcon()
    {
        var script = Script(new RowLegacyV2
        {
            Use = true,
            Column = "c",
            ElseImage = "../../pl_/i/1/3.svg",
            ElseDescription = "none",
            Ifs = { Rule("1.svg", When("Picklist", "equals", "3")), Rule("2.svg", When("String", "containstext", "shop", left: "name")) },
        });
        // c_Value 3 meets the first rule, so the second is never consulted even though name also
        // matches.
        Assert.Equal("[\"pl_/i/1/1.svg\",\"1.svg\"]", Host.Grid(script, Function, "{\"c\":\"Retail\",\"c_Value\":3,\"name\":\"Shop\"}"));
        // c_Value 1 fails the first rule and "Big Shop" contains "shop" regardless of case, so the
        // second answers.
        Assert.Equal("[\"pl_/i/1/2.svg\",\"2.svg\"]", Host.Grid(script, Function, "{\"c\":\"Accounting\",\"c_Value\":1,\"name\":\"Big Shop\"}"));
        // No rule holds, so the else image answers with its own description.
        Assert.Equal("[\"pl_/i/1/3.svg\",\"none\"]", Host.Grid(script, Function, "{\"c\":\"Accounting\",\"c_Value\":1,\"name\":\"Bank\"}"));
    }

    [Fact]
    public void SavedScript_WithoutALicence_AnswersThePlaceholder()
    {
        var organization = Host.Seed();
        organization.Run("admin", "Save", Host.View(Host.ActiveAccounts, "savedquery", Host.Row("industrycode", "Picklist", "equals", "3", "../../pl_/i/1/7.svg")));
        var script = organization.Content(Host.SystemFolder + "javascript.js");
        // Without a licence the saved rule's 7.svg is ignored and 1.svg answers with an empty
        // description.
        Assert.Equal("[\"pl_/i/1/1.svg\",\"\"]", Host.Grid(script, "_d365icons_account_._1_30000000000000000000000000000001_industrycode", "{\"industrycode\":\"Retail\",\"industrycode_Value\":3}"));
        var asked = "var Xrm = { Utility: { getGlobalContext: function () { return { getClientUrl: function () { return 'https://example.invalid'; } }; } } };\n";
        // A page that supplies a client URL, with the text field absent, still gets the
        // placeholder.
        Assert.Equal("[\"pl_/i/1/1.svg\",\"\"]", Host.Grid(asked + script, "_d365icons_account_._1_30000000000000000000000000000001_industrycode", "{\"industrycode_Value\":3}"));
    }

    [Fact]
    public void Choices_CompareTheirValueAndTheirTextForms()
    {
        Assert.True(Holds(When("Picklist", "equals", "3"), "{\"c\":\"Retail\",\"c_Value\":3}"));
        // Equals on a choice compares the number, so the label fails while beginswith tests the
        // label regardless of case.
        Assert.False(Holds(When("Picklist", "equals", "Retail"), "{\"c\":\"Retail\",\"c_Value\":3}"));
        Assert.True(Holds(When("Picklist", "beginswith", "RET"), "{\"c\":\"Retail\",\"c_Value\":3}"));
        Assert.True(Holds(When("Boolean", "equals", "1"), "{\"c\":\"Yes\",\"c_Value\":true}"));
        // Value lists split on semicolons and tolerate spaces.
        Assert.True(Holds(When("Status", "containsvalue", "1; 2"), "{\"c_Value\":2}"));
        Assert.True(Holds(When("Status", "doesnotcontainvalue", "1;2"), "{\"c_Value\":3}"));
    }

    [Fact]
    public void Dates_CompareByPartAndByAddDays()
    {
        var now = DateTime.Now;
        Assert.True(Holds(When("DateTime", "equals", "TODAY", "Date"), "{\"c_Value\":" + Local(now) + "}"));
        Assert.True(Holds(When("DateTime", "equals", "CURRENT_YEAR", "Year"), "{\"c_Value\":" + Local(now) + "}"));
        Assert.False(Holds(When("DateTime", "equals", "CURRENT_MONTH", "Month"), "{\"c_Value\":" + Local(now.AddMonths(-1)) + "}"));
        Assert.True(Holds(When("DateTime", "isgreaterthanorequalto", "ADD_DAYS(TODAY, -7)", "Date"), "{\"c_Value\":" + Local(now.AddDays(-3)) + "}"));
        Assert.False(Holds(When("DateTime", "isgreaterthanorequalto", "ADD_DAYS(TODAY, -7)", "Date"), "{\"c_Value\":" + Local(now.AddDays(-10)) + "}"));
        // The fixed timestamp falls on a Monday, so the day-name part matches.
        Assert.True(Holds(When("DateTime", "equals", "Monday", "DayName"), "{\"c_Value\":\"2026-12-14T10:00:00\"}"));
        // Date tokens are accepted in lower case with an offset after them.
        Assert.True(Holds(When("DateTime", "equals", "current_year - 1", "Year"), "{\"c_Value\":" + Local(now.AddYears(-1)) + "}"));
        // String equals ignores case and does not read day names as date tokens.
        Assert.True(Holds(When("String", "equals", "Closed on Monday"), "{\"c\":\"closed on monday\"}"));
    }

    [Fact]
    public void FieldCompare_ReadsTheOtherColumnOfTheRow()
    {
        // With compare type Field, Right names column d and its raw value is read from the same
        // row.
        Assert.True(Holds(When("Money", "isgreaterthan", "d", "Field"), "{\"c_Value\":10,\"d_Value\":5}"));
        Assert.False(Holds(When("Money", "isgreaterthan", "d", "Field"), "{\"c_Value\":5,\"d_Value\":10}"));
        Assert.True(Holds(When("String", "equals", "d", "Field"), "{\"c\":\"Same\",\"d\":\"same\"}"));
    }

    [Fact]
    public void ContainsData_HoldsWhenTheColumnHasAValue()
    {
        Assert.True(Holds(When("String", "containsdata", ""), "{\"c\":\"x\"}"));
        Assert.False(Holds(When("String", "containsdata", ""), "{\"c\":\"\"}"));
        // A column missing from the row counts as holding no data.
        Assert.True(Holds(When("Lookup", "doesnotcontaindata", ""), "{}"));
    }

    [Fact]
    public void CurrentUser_IsTheSignedInUsersIdBracesAndCaseAside()
    {
        // The user id is braced and upper case while the row holds it bare and lower case, so both
        // forms must be normalised to match.
        var page = "var Xrm = { Utility: { getGlobalContext: function () { return { userSettings: { userId: '{ABCDEF00-0000-0000-0000-000000000001}' } }; } } };\n";
        Assert.True(Holds(When("Owner", "equals", "CURRENT_USER"), "{\"c\":\"Me\",\"c_Value\":\"abcdef00-0000-0000-0000-000000000001\"}", page));
        Assert.False(Holds(When("Owner", "equals", "CURRENT_USER"), "{\"c\":\"Other\",\"c_Value\":\"abcdef00-0000-0000-0000-000000000002\"}", page));
    }
}
