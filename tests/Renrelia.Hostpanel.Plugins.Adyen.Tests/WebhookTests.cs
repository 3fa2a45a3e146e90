/*
 * Drives the webhook endpoint with notifications that the fake Adyen signs for payments created
 * through the gateway. Forged items, items for another account or mode, oversized or unreadable
 * bodies, and a mode lacking settings must all get a 400 and leave no reference recorded. Other
 * routes and areas must get a 404. Answer turns a reply into "status body" text, and RecordedAsync
 * reads the reference store over the harness's store and clock to see what a call recorded.
 */
using System.Text;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Application;

namespace Renrelia.Hostpanel.Plugins.Adyen.Tests;

public sealed class WebhookTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test starts with its own harness and
    /// store.
    /// </summary>
    private readonly Harness _plugin = new();

    private async Task<string> PaidNotificationAsync(string order = "1001")
    {
        var session = await _plugin.Gateway.CreatePaymentAsync(Harness.Order(order), CancellationToken.None);
        // The notification is signed with Harness.HmacKey for the link just created.
        return _plugin.Adyen.Pay(session.GatewayOrderId, Harness.HmacKey);
    }

    private static async Task<string> Answer(AdyenPaymentGateway gateway, PluginCall call)
    {
        var reply = await gateway.HandleAsync(call, CancellationToken.None);
        // TrimEnd makes an empty body come out as the status alone, for example "200".
        return $"{reply.Status} {Encoding.UTF8.GetString(reply.Body)}".TrimEnd();
    }

    /// <summary>
    /// Looks up the key "hostpanel-" plus the order number; null means the webhook recorded nothing
    /// for that order.
    /// </summary>
    private Task<string?> RecordedAsync(string order)
        => new AdyenPaymentReferenceStore(_plugin.Store, _plugin.Clock).FindAsync("hostpanel-" + order, CancellationToken.None);

    /// <summary>The notification with its items replaced by <paramref name="items"/>.</summary>
    private static string WithItems(string notification, params JsonNode[] items)
    {
        var body = JsonNode.Parse(notification)!;
        // Each item is cloned because a JsonNode can have only one parent, so adding the same node
        // twice, as Repeat does, would throw.
        body["notificationItems"] = new JsonArray([.. items.Select(item => item.DeepClone())]);
        return body.ToJsonString();
    }

    private static JsonNode ItemOf(string notification) => JsonNode.Parse(notification)!["notificationItems"]![0]!;

    [Fact]
    public async Task An_item_not_signed_for_this_mode_and_account_is_refused_and_not_recorded()
    {
        var notification = await PaidNotificationAsync();
        // Changing the amount after signing breaks the signature.
        var forged = notification.Replace("\"value\":2500", "\"value\":1");

        Assert.Equal("400 Invalid notification", await Answer(_plugin.Gateway, Harness.Webhook(forged)));
        // An untouched notification is still refused when the merchant account differs.
        Assert.Equal("400 Invalid notification",
            await Answer(_plugin.With(null, ("test_merchant_account", "OtherECOM")), Harness.Webhook(notification)));
        // The live flag of a test notification does not fit the live mode, though account and key do.
        Assert.Equal("400 Invalid notification",
            await Answer(_plugin.With(null, ("mode", "live")), Harness.Webhook(notification)));
        // None of the three refused calls recorded order 1001.
        Assert.Null(await RecordedAsync("1001"));
    }

    [Fact]
    public async Task One_unverified_item_refuses_the_whole_batch()
    {
        var good = ItemOf(await PaidNotificationAsync("1001"));
        // Prefixing the signature with "x" corrupts it while the rest of the item stays valid.
        var bad = ItemOf((await PaidNotificationAsync("1002")).Replace("\"hmacSignature\":\"", "\"hmacSignature\":\"x"));

        // The good item for 1001 and the bad one for 1002 share one batch. The bad item refuses
        // the batch, so even 1001 is not recorded.
        var answer = await Answer(_plugin.Gateway, Harness.Webhook(WithItems("{\"live\":\"false\"}", good, bad)));

        Assert.Equal("400 Invalid notification", answer);
        Assert.Null(await RecordedAsync("1001"));
    }

    [Fact]
    public async Task Bodies_past_the_limits_or_unreadable_are_refused()
    {
        var notification = await PaidNotificationAsync();
        var item = ItemOf(notification);

        // Eleven items exceed the item limit, padding by MaxBodyBytes spaces takes the body past
        // the byte limit, and a cut-off JSON body cannot be parsed.
        Assert.Equal("400 Invalid notification",
            await Answer(_plugin.Gateway, Harness.Webhook(WithItems(notification, [.. Enumerable.Repeat(item, 11)]))));
        Assert.Equal("400 Invalid notification",
            await Answer(_plugin.Gateway, Harness.Webhook(notification + new string(' ', AdyenWebhookEndpoint.MaxBodyBytes))));
        Assert.Equal("400 Invalid notification", await Answer(_plugin.Gateway, Harness.Webhook("{\"notificationItems\":")));
        Assert.Null(await RecordedAsync("1001"));
        // Ten copies of one item are within the limit and record it once.
        Assert.StartsWith("200",
            await Answer(_plugin.Gateway, Harness.Webhook(WithItems(notification, [.. Enumerable.Repeat(item, 10)]))));
    }

    [Fact]
    public async Task A_mode_without_merchant_account_or_hmac_key_refuses_every_call()
    {
        var notification = await PaidNotificationAsync();

        // With either setting cleared, even a validly signed notification is refused as not
        // configured.
        foreach (var missing in new[] { "test_merchant_account", "test_hmac_key" })
        {
            Assert.Equal("400 Webhook is not configured",
                await Answer(_plugin.With(null, (missing, null)), Harness.Webhook(notification)));
        }
    }

    [Fact]
    public async Task Another_route_or_area_is_not_found()
    {
        var notification = await PaidNotificationAsync();

        // A different path in the same area and the same path in the admin area are both answered
        // 404.
        Assert.Equal(404, (await _plugin.Gateway.HandleAsync(Harness.Webhook(notification, "/other"), CancellationToken.None)).Status);
        var admin = new PluginCall(PluginArea.Admin, PluginRouteMethod.Post, "/webhook", Encoding.UTF8.GetBytes(notification));
        Assert.Equal(404, (await _plugin.Gateway.HandleAsync(admin, CancellationToken.None)).Status);
    }
}
