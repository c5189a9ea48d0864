/*
 * Checks licence handling with a key shaped as date, dot and base64 whose signature cannot verify
 * for the seed organization. Such a key is refused when entered and is shown but not honoured when
 * already stored. IsCorrectLicenseKey returns false, not an exception, for every malformed key.
 */
using System.Text;
using Microsoft.Xrm.Sdk;
using RALDEVEL.D365IconsAndTooltips.CustomAction;

namespace RALDEVEL.D365IconsAndTooltips.Tests;

public class LicenceTests
{
    private const string UnverifiableKey = "2099-01-01.bWFkZSB1cA==";

    [Fact]
    public void LicenseKey_RefusesAKeyThatCannotVerifyAndStoresNothing()
    {
        var organization = Host.Seed();
        // Neither the failing key nor an empty one creates the licence resource or publishes
        // anything.
        Assert.Equal("{\"Status\":\"fail\"}", organization.Run("admin", "LicenseKey", "{\"LicenseKey\":\"" + UnverifiableKey + "\"}"));
        Assert.Equal("{\"Status\":\"fail\"}", organization.Run("admin", "LicenseKey", "{\"LicenseKey\":\"\"}"));
        Assert.Null(organization.Content(Helper.WEB_RESOURCE_LICENSE));
        Assert.Empty(organization.Published);
    }

    [Fact]
    public void SetupOnLoad_ShowsVersionsOrganizationAndNoKey()
    {
        Assert.Equal("{\"D365IconsAndTooltipsVersion\":\"v.2.0.0.0\",\"D365Version\":\"9.2.25111.00163\",\"D365Organization\":\"Example\",\"DateExpire\":\"\",\"LicenseKey\":\"\"}",
            Host.Seed().Run("admin", "SetupOnLoad", "{}"));
    }

    [Fact]
    public void StoredKeyThatCannotVerify_IsShownButLeavesTheOrganizationUnlicensed()
    {
        var organization = Host.Seed();
        // Writes the licence resource directly, wrapping the key in a license element, as a stored
        // key would be.
        organization.Service().Create(new Entity("webresource")
        {
            ["name"] = Helper.WEB_RESOURCE_LICENSE,
            ["content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("<license>" + UnverifiableKey + "</license>")),
        });

        var setup = organization.RunJson("admin", "SetupOnLoad", "{}");
        Assert.Equal(UnverifiableKey, (string)setup["LicenseKey"]);
        Assert.Equal("", (string)setup["DateExpire"]);
        // LoadOnce fails while the organization is unlicensed.
        Assert.Equal("{\"Status\":\"fail\"}", organization.Run("user", "LoadOnce", "{}"));
        organization.Run("admin", "Save", Host.View(Host.ActiveAccounts, "savedquery", Host.Row("industrycode", "Picklist", "equals", "3", "../../pl_/i/1/7.svg")));
        // Each generated function first checks status and otherwise returns icon 1 with an empty
        // tooltip.
        Assert.Contains("if (!d365Icons?.status()) return [`pl_/i/1/1.svg`, ``];", organization.Content(Host.SystemFolder + "javascript.js"));
    }

    /// <summary>
    /// Cases: null, blank, no date, an impossible date, bad base64, a past date and a well-formed
    /// key that cannot verify.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("no-date-here")]
    [InlineData("2099-13-45.bWFkZSB1cA==")]
    [InlineData("2099-01-01.not base64!")]
    [InlineData("2000-01-01.bWFkZSB1cA==")]
    [InlineData(UnverifiableKey)]
    public void IsCorrectLicenseKey_RefusesWithoutThrowing(string key)
    {
        Assert.False(new LicenseKey().IsCorrectLicenseKey(key, "Example"));
    }
}
