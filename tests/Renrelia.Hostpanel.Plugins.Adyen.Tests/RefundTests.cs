/*
 * Checks the reasons the gateway gives for refusing a refund: an unpaid link, an amount beyond
 * what was paid once earlier refunds are counted, an unsupported currency, a PSP reference that is
 * missing, expired or absent, and Adyen not accepting the refund. Refusals the plugin decides
 * itself surface as AdyenRefusalException. A refund Adyen answers as refused surfaces as
 * AdyenApiException. Both carry an AdyenFailureKind.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Adyen.Tests;

public sealed class RefundTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Builds a completed link body paying 1000 in the given currency. Passing an empty reference
    /// drops the reference field altogether.
    /// </summary>
    private static string Link(string currency = "EUR", string reference = ",\"reference\":\"hostpanel-1001\"")
        => $"{{\"id\":\"PL1\",\"status\":\"completed\"{reference},\"amount\":{{\"currency\":\"{currency}\",\"value\":1000}}}}";

    /// <summary>
    /// Assert.ThrowsAsync matches the exact exception type, so a derived or different exception
    /// fails the test instead of yielding a kind.
    /// </summary>
    private static async Task<AdyenFailureKind> RefusedAsync(Func<Task> refund)
        => (await Assert.ThrowsAsync<AdyenRefusalException>(refund)).Kind;

    [Fact]
    public async Task A_link_that_is_not_paid_is_not_refunded()
    {
        var plugin = new Harness();
        var session = await plugin.CreateAsync();

        Assert.Equal(AdyenFailureKind.LinkNotPaid, await RefusedAsync(() => plugin.Gateway.RefundAsync(session.GatewayOrderId, 100, None)));
    }

    [Fact]
    public async Task A_refund_past_what_was_paid_counting_earlier_refunds_is_refused()
    {
        var plugin = new Harness();
        var (linkId, _) = await plugin.PaidAsync(1000);

        Assert.Equal(AdyenFailureKind.RefundExceedsPayment,
            await RefusedAsync(() => plugin.Gateway.RefundAsync(linkId, 1001, None)));
        // 600 requested plus 500 already refunded is 1100, which is over the 1000 paid.
        Assert.Equal(AdyenFailureKind.RefundExceedsPayment,
            await RefusedAsync(() => plugin.Gateway.RefundAsync(new RefundInstruction(linkId, 600, "r1", 500), None)));
        // 600 plus 400 is exactly 1000, which is allowed.
        Assert.NotEmpty(await plugin.Gateway.RefundAsync(new RefundInstruction(linkId, 600, "r2", 400), None));
        // Only this last refund reached the refunds endpoint, so both refusals were decided before
        // any refund request was sent.
        Assert.Single(plugin.Adyen.Requests, request => request.EndsWith("/refunds"));
    }

    [Fact]
    public async Task A_payment_in_a_currency_the_plugin_does_not_charge_in_is_not_refunded()
    {
        // Every request gets the same link body, here in currency XXX.
        var plugin = new Harness(Answering.Always(HttpStatusCode.OK, Link(currency: "XXX")), null);

        Assert.Equal(AdyenFailureKind.UnsupportedCurrency, await RefusedAsync(() => plugin.Gateway.RefundAsync("PL1", 100, None)));
    }

    [Fact]
    public async Task Without_a_recorded_psp_reference_the_reason_is_given()
    {
        var plugin = new Harness();
        // The payment is made without delivering its notification, so no PSP reference is recorded
        // for the link.
        var (linkId, _) = await plugin.PaidAsync(deliver: false);
        var noReference = new Harness(Answering.Always(HttpStatusCode.OK, Link(reference: "")), null);

        Assert.Equal(AdyenFailureKind.PaymentReferenceMissing, await RefusedAsync(() => plugin.Gateway.RefundAsync(linkId, 100, None)));
        // After 120 days, the same unrecorded reference is reported as expired instead of missing.
        plugin.Clock.Advance(TimeSpan.FromDays(120));
        Assert.Equal(AdyenFailureKind.PaymentReferenceExpired, await RefusedAsync(() => plugin.Gateway.RefundAsync(linkId, 100, None)));
        Assert.Equal(AdyenFailureKind.LinkWithoutReference, await RefusedAsync(() => noReference.Gateway.RefundAsync("PL1", 100, None)));
    }

    [Fact]
    public async Task A_refund_adyen_does_not_receive_is_not_accepted()
    {
        // GET requests read a paid link. Any other request gets a 201 reply whose status is
        // refused.
        var adyen = new Answering(request => request.Method == HttpMethod.Get
            ? Answering.Reply(HttpStatusCode.OK, Link())
            : Answering.Reply(HttpStatusCode.Created, "{\"pspReference\":\"R1\",\"paymentPspReference\":\"P1\",\"status\":\"refused\"}"));
        var plugin = new Harness(adyen, null);

        var failure = await Assert.ThrowsAsync<AdyenApiException>(
            () => plugin.Gateway.RefundAsync(new RefundInstruction("PL1", 100, "r1", TransactionId: "P1"), None));

        Assert.Equal(AdyenFailureKind.RefundNotAccepted, failure.Kind);
    }
}
