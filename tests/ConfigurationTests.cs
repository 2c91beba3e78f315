/*
 * Checks the provider's settings surface: Initialize reads a name/value dictionary,
 * BuildConfigForm renders those settings as HTML inside a given container, and read-only
 * properties expose fallbacks, descriptive text, supported transactions and the logo. The form
 * test places the container under a control with ID "gateway" because the rendered field names are
 * expected to carry a "gateway$Config_" prefix.
 */
using System.Collections.Generic;
using System.Web.UI;
using CommerceBuilder.Payments;
using CommerceBuilder.Payments.Providers.AuthorizeNetCIM;
using Xunit;

public class ConfigurationTests
{
	[Fact]
	public void ConfigFormHoldsTheSettings()
	{
		AuthNetCIMProvider provider = new AuthNetCIMProvider();
		// The XmlApiLiveUrl and XmlApiTestUrl keys are left out here, so the form has to show the
		// default URLs.
		provider.Initialize(1, new Dictionary<string, string> { { "StoreIdentifier", "Corner Shop" }, { "MerchantLogin", "login-1" }, { "TransactionKey", "key-1" }, { "UseAuthCapture", "true" }, { "GatewayMode", "2" }, { "UseDebugMode", "false" } });
		Control gateway = new Control { ID = "gateway" };
		Control holder = new Control();
		gateway.Controls.Add(holder);
		provider.BuildConfigForm(holder);
		// The whole form is expected as one LiteralControl, the container's first child.
		string html = ((LiteralControl)holder.Controls[0]).Text;
		Assert.Contains("name=\"gateway$Config_MerchantLogin\" value=\"login-1\"", html);
		Assert.Contains("name=\"gateway$Config_StoreIdentifier\" value=\"Corner Shop\"", html);
		// GatewayMode "2" from the settings must be the option marked selected.
		Assert.Contains("value=\"2\" selected=\"selected\"", html);
		Assert.Contains("name=\"gateway$Config_UseAuthCapture\" value=\"true\" checked=\"checked\"", html);
		Assert.Contains("name=\"gateway$Config_UseDebugMode\" value=\"false\" checked=\"checked\"", html);
		// The test URL was never set, so the rendered value is the class's default test URL.
		Assert.Contains("value=\"" + AuthNetCIMProvider.DEFAULT_XML_API_TESTURL + "\"", html);
		// Removing every "gateway$Config" leaves no "$", so no field is named with any other
		// prefix and no other dollar sign appears in the markup.
		Assert.DoesNotContain("$", html.Replace("gateway$Config", ""));
	}

	[Fact]
	public void EmptySettingsFallBackToTheStoreNameAndDefaultUrls()
	{
		// An empty url is passed through as is (only null is replaced in Host.Provider), so both
		// URL settings arrive empty and must fall back to the defaults.
		AuthNetCIMProvider provider = Host.Provider(url: "");
		// No StoreIdentifier is given, so it falls back to the store name that Host.Provider sets
		// first.
		Assert.Equal("Test Store", provider.StoreIdentifier);
		Assert.Equal(AuthNetCIMProvider.DEFAULT_XML_API_LIVEURL, provider.XmlApiLiveUrl);
		Assert.Equal(AuthNetCIMProvider.DEFAULT_XML_API_TESTURL, provider.XmlApiTestUrl);
		// Gateway mode "2" maps to TestServerLiveMode.
		Assert.Equal(AuthNetCIMProvider.GatewayModeOption.TestServerLiveMode, provider.GatewayMode);
	}

	[Fact]
	public void DescribesItselfAndServesItsLogo()
	{
		AuthNetCIMProvider provider = Host.Provider();
		Assert.Equal("Authorize.NET CIM", provider.Name);
		Assert.Contains("CIM API", provider.Description);
		Assert.Equal("Merchant Login: " + Host.Login, provider.ConfigReference);
		// HasFlag with the combined value passes only if both flags are set.
		Assert.True(provider.SupportedTransactions.HasFlag(SupportedTransactions.PartialCapture | SupportedTransactions.AuthorizeNext));
		Assert.Contains("CommerceBuilder.Payments.Providers.AuthorizeNetCIM.Logo.gif", typeof(AuthNetCIMProvider).Assembly.GetManifestResourceNames());
		// With a ClientScriptManager the logo URL is a web resource URL; with null the next line
		// expects an empty string rather than an exception.
		Assert.StartsWith("WebResource.axd?d=", provider.GetLogoUrl(new Page().ClientScript));
		Assert.Equal("", provider.GetLogoUrl(null));
	}
}
