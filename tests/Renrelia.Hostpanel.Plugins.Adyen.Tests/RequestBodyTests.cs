/*
 * Creates payment links through the gateway and reads the link stored on the Adyen side, to check
 * how settings and shopper details become request fields. The theory checks the expiry calculation
 * directly. The facts cover normalised values and the fields left out when a value cannot be sent
 * as given.
 */
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;

namespace Renrelia.Hostpanel.Plugins.Adyen.Tests;

/// <summary>What the payment link is created with, read back from what Adyen stored.</summary>
public sealed class RequestBodyTests
{
    /// <summary>
    /// Returns the stored link for the new session's GatewayOrderId. The null-forgiving operator
    /// assumes the create call stored one.
    /// </summary>
    private static async Task<JsonObject> SentAsync(Harness plugin, PaymentInstruction order)
    {
        var session = await plugin.Gateway.CreatePaymentAsync(order, CancellationToken.None);
        return plugin.Adyen.FindLink(session.GatewayOrderId)!;
    }

    /// <summary>
    /// "3" gives 3 + 1 = 4 days, which is 5 March. " 69 " is trimmed and gives 70 days, which is 10
    /// May. 0 and 70 fall outside the accepted range, and 7.0 is not a whole number, so no expiry
    /// is set for those.
    /// </summary>
    [Theory]
    [InlineData("3", "2026-03-05T00:00:00Z")]
    [InlineData(" 69 ", "2026-05-10T00:00:00Z")]
    [InlineData("0", null)]
    [InlineData("70", null)]
    [InlineData("7.0", null)]
    public void The_expiry_runs_from_the_start_of_the_utc_day_plus_one_within_its_bounds(string days, string? expected)
    {
        // 20:30 at +02:00 is 18:30 UTC on 1 March, so the UTC day starts at 2026-03-01T00:00Z.
        var now = new DateTimeOffset(2026, 3, 1, 20, 30, 0, TimeSpan.FromHours(2));

        var options = AdyenLinkOptions.FromSettings(days, null, null, now);

        Assert.Equal(expected is null ? null : DateTimeOffset.Parse(expected), options.ExpiresAt);
    }

    [Fact]
    public async Task Settings_and_shopper_details_are_shaped_as_adyen_takes_them()
    {
        var plugin = new Harness(("link_expiry_days", "3"), ("allowed_payment_methods", " Visa, visa ,bad code!,ideal"),
            ("blocked_payment_methods", "paypal"));
        var order = Harness.Order() with
        {
            PayerName = "Ana  Maria\tSouza", PayerEmail = " ana@shop.example ", Language = "DE", BillingCountry = " nl ",
        };

        var sent = await SentAsync(plugin, order);

        Assert.Equal("2026-03-05T00:00:00Z", (string)sent["expiresAt"]!);
        // Method codes are trimmed and lowercased, the repeated visa is dropped, and "bad code!"
        // is discarded.
        Assert.Equal("[\"visa\",\"ideal\"]", sent["allowedPaymentMethods"]!.ToJsonString());
        Assert.Equal("[\"paypal\"]", sent["blockedPaymentMethods"]!.ToJsonString());
        // The name splits at the first whitespace run, and the tab in the remainder becomes a
        // single space.
        Assert.Equal("{\"firstName\":\"Ana\",\"lastName\":\"Maria Souza\"}", sent["shopperName"]!.ToJsonString());
        Assert.Equal("ana@shop.example", (string)sent["shopperEmail"]!);
        // The bare language code DE becomes de-DE, and the country is trimmed and uppercased.
        Assert.Equal("de-DE", (string)sent["shopperLocale"]!);
        Assert.Equal("NL", (string)sent["countryCode"]!);
    }

    [Fact]
    public async Task What_cannot_be_sent_as_it_is_is_left_out()
    {
        var order = Harness.Order() with
        {
            Description = " ", PayerName = "Ana", PayerEmail = "ana at shop", Language = "de-AT", BillingCountry = "NLD",
            Lines = [new PaymentInvoiceLine("Hosting", 2, 1000)],
        };

        var sent = await SentAsync(new Harness(("link_expiry_days", "70")), order);

        // A blank description falls back to 1001.
        Assert.Equal("1001", (string)sent["description"]!);
        // The one-word name, the address without @, the locale de-AT, the three-letter country,
        // the 70-day expiry and the invoice lines are all left out. No method lists were
        // configured.
        foreach (var field in new[] { "expiresAt", "allowedPaymentMethods", "shopperName", "shopperEmail", "shopperLocale", "countryCode", "lineItems" })
        {
            Assert.False(sent.ContainsKey(field), field);
        }
    }
}
