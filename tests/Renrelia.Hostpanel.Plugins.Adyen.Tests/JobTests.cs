using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Adyen.Application;

namespace Renrelia.Hostpanel.Plugins.Adyen.Tests;

/// <summary>One test a job, through AdyenPaymentGateway as HostPanel calls it.</summary>
public sealed class JobTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task CreatePayment_gives_an_adyen_page_for_the_order()
    {
        var plugin = new Harness();

        var session = await plugin.CreateAsync();

        Assert.StartsWith("https://", session.RedirectUrl);
        Assert.EndsWith(".adyen.link/" + session.GatewayOrderId, session.RedirectUrl);
        var link = plugin.Adyen.FindLink(session.GatewayOrderId)!;
        Assert.Equal("hostpanel-1001", (string)link["reference"]!);
        Assert.Equal("{\"currency\":\"EUR\",\"value\":2500}", link["amount"]!.ToJsonString());
        Assert.Equal("[{\"description\":\"Hosting\",\"quantity\":2,\"amountIncludingTax\":1250}]", link["lineItems"]!.ToJsonString());
    }

    [Fact]
    public async Task GetStatus_is_pending_until_paid_then_paid_with_the_psp_reference()
    {
        var plugin = new Harness();
        var session = await plugin.CreateAsync();

        var pending = await plugin.Gateway.GetStatusAsync(session.GatewayOrderId, None);
        var notification = plugin.Adyen.Pay(session.GatewayOrderId, Harness.HmacKey);
        await plugin.Gateway.HandleAsync(Harness.Webhook(notification), None);
        var paid = await plugin.Gateway.GetStatusAsync(session.GatewayOrderId, None);

        Assert.Equal(GatewayPaymentState.Pending, pending.State);
        Assert.Equal(GatewayPaymentState.Paid, paid.State);
        Assert.Contains($"\"pspReference\":\"{paid.PaymentReference}\"", notification);
        Assert.Equal(2500, paid.AmountMinor);
        Assert.Equal("978", paid.CurrencyNumeric);
    }

    [Fact]
    public async Task Webhook_accepts_the_notification_and_records_the_psp_reference()
    {
        var plugin = new Harness();
        var session = await plugin.CreateAsync();
        var notification = plugin.Adyen.Pay(session.GatewayOrderId, Harness.HmacKey);

        var reply = await plugin.Gateway.HandleAsync(Harness.Webhook(notification), None);

        Assert.Equal(200, reply.Status);
        Assert.Equal("[accepted]", Encoding.UTF8.GetString(reply.Body));
        var recorded = await new AdyenPaymentReferenceStore(plugin.Store, plugin.Clock).FindAsync("hostpanel-1001", None);
        Assert.Contains($"\"pspReference\":\"{recorded}\"", notification);
    }

    [Fact]
    public async Task Refund_in_both_forms_gives_the_refund_id()
    {
        var plugin = new Harness();
        var (linkId, _) = await plugin.PaidAsync();

        var plain = await plugin.Gateway.RefundAsync(linkId, 500, None);
        var instruction = new RefundInstruction(linkId, 500, "host-refund-1", AlreadyRefundedMinor: 500);
        var first = await plugin.Gateway.RefundAsync(instruction, None);
        var retried = await plugin.Gateway.RefundAsync(instruction, None);

        Assert.False(string.IsNullOrEmpty(plain));
        Assert.NotEqual(plain, first);
        // A retry of the same host refund is answered with the same refund, not a second one.
        Assert.Equal(first, retried);
    }

    [Fact]
    public async Task Cancel_voids_an_active_link()
    {
        var plugin = new Harness();
        var session = await plugin.CreateAsync();

        var result = await plugin.Gateway.CancelAsync(session.GatewayOrderId, None);

        Assert.Equal(new PaymentCancelResult(PaymentCancelOutcome.Voided, session.GatewayOrderId), result);
        Assert.Equal("expired", (string)plugin.Adyen.FindLink(session.GatewayOrderId)!["status"]!);
    }

    [Fact]
    public async Task Health_is_healthy_with_all_settings()
    {
        var report = await new Harness().Gateway.GetStatusAsync(None);

        Assert.Equal(PluginHealth.Healthy, report.Health);
    }

    [Fact]
    public void CurrencyCode_is_the_alpha_code_of_the_configured_currency()
    {
        Assert.Equal("GBP", new Harness(("currency", "gbp")).Gateway.CurrencyCode);
        Assert.Equal("EUR", new Harness().Gateway.CurrencyCode);
    }
}
