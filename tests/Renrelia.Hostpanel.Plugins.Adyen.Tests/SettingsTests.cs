/*
 * Checks that settings the gateway cannot work with (a live key equal to the test key, an unknown
 * mode, an unsupported currency) and a return URL that is not absolute https are refused with the
 * expected failure. Each test also checks that the fake Adyen recorded no request.
 */
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Adyen.Tests;

public sealed class SettingsTests
{
    [Theory]
    [InlineData("live_api_key", "test_key", nameof(AdyenFailureKind.SameKeyForBothModes))]
    [InlineData("mode", "staging", nameof(AdyenFailureKind.SettingInvalid))]
    [InlineData("currency", "XYZ", nameof(AdyenFailureKind.UnsupportedCurrency))]
    public async Task A_setting_that_cannot_work_is_refused_before_any_request(string key, string value, string expected)
    {
        var plugin = new Harness((key, value));

        var refusal = await Assert.ThrowsAsync<AdyenRefusalException>(() => plugin.CreateAsync());

        // The expected kind comes in as its enum name through nameof, so the comparison is made on
        // the name.
        Assert.Equal(expected, refusal.Kind.ToString());
        Assert.Empty(plugin.Adyen.Requests);
    }

    [Theory]
    [InlineData("http://shop.example/return")]
    [InlineData("/return")]
    public async Task A_return_url_that_is_not_absolute_https_is_refused_before_any_request(string returnUrl)
    {
        var plugin = new Harness();

        // The return URL fails as an argument error, not as an Adyen refusal. The plain http
        // scheme and a relative path are both rejected.
        await Assert.ThrowsAsync<ArgumentException>(
            () => plugin.Gateway.CreatePaymentAsync(Harness.Order() with { ReturnUrl = returnUrl }, CancellationToken.None));

        Assert.Empty(plugin.Adyen.Requests);
    }
}
