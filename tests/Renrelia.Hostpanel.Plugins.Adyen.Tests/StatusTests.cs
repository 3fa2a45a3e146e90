/*
 * Covers how the gateway reads a payment link's status, how cancelling one turns out, and what the
 * health report says when settings or the key are wrong. Each test drives the gateway against the
 * harness's fake Adyen, either stateful or with Answering.Always, which gives one fixed reply to
 * every request. A test then checks the resulting state, outcome or health, and sometimes the kind
 * of exception thrown.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Adyen.Tests;

/// <summary>The payment status, the cancel outcome and the health report.</summary>
public sealed class StatusTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_link_missing_here_but_found_in_the_other_mode_is_refused()
    {
        var plugin = new Harness();
        // The link is created through a live-mode view of the same harness. The default gateway
        // then finds it only in the other mode and refuses, instead of reporting it failed. An id
        // unknown in both modes is reported Failed with paymentLinkNotFound.
        var live = await plugin.With(null, ("mode", "live")).CreatePaymentAsync(Harness.Order(), None);

        var refusal = await Assert.ThrowsAsync<AdyenRefusalException>(() => plugin.Gateway.GetStatusAsync(live.GatewayOrderId, None));
        var nowhere = await plugin.Gateway.GetStatusAsync("PLNOWHERE", None);

        Assert.Equal(AdyenFailureKind.OtherModeHasPayment, refusal.Kind);
        Assert.Equal(GatewayPaymentState.Failed, nowhere.State);
        Assert.Equal("paymentLinkNotFound", nowhere.ErrorCode);
    }

    [Fact]
    public async Task A_final_state_answered_for_another_link_stays_pending()
    {
        // Every request gets back a completed link whose id is PLOTHER, not the PL1 that was asked
        // for. Because the reply does not belong to this link, the state stays Pending and
        // cancelling is refused.
        var link = "{\"id\":\"PLOTHER\",\"status\":\"completed\",\"amount\":{\"currency\":\"EUR\",\"value\":1000}}";
        var plugin = new Harness(Answering.Always(HttpStatusCode.OK, link), null);

        Assert.Equal(GatewayPaymentState.Pending, (await plugin.Gateway.GetStatusAsync("PL1", None)).State);
        await Assert.ThrowsAsync<AdyenRefusalException>(() => plugin.Gateway.CancelAsync("PL1", None));
    }

    [Fact]
    public async Task An_expired_link_is_failed_and_a_resolved_link_is_not_expired_again()
    {
        var plugin = new Harness();
        // One link is expired by the first cancel, and a second order is paid for 1000. The
        // expired link then reads Failed, and cancelling it again still reports Voided. The paid
        // link is AlreadyResolved, and only the first cancel sent a PATCH.
        var session = await plugin.CreateAsync();
        await plugin.Gateway.CancelAsync(session.GatewayOrderId, None);
        var (paidId, _) = await plugin.PaidAsync(1000);

        var status = await plugin.Gateway.GetStatusAsync(session.GatewayOrderId, None);
        var again = await plugin.Gateway.CancelAsync(session.GatewayOrderId, None);
        var paid = await plugin.Gateway.CancelAsync(paidId, None);

        Assert.Equal(GatewayPaymentState.Failed, status.State);
        Assert.Equal(PaymentCancelOutcome.Voided, again.Outcome);
        Assert.Equal(PaymentCancelOutcome.AlreadyResolved, paid.Outcome);
        Assert.Single(plugin.Adyen.Requests, request => request.StartsWith("PATCH"));
    }

    [Fact]
    public async Task A_link_still_active_after_expiring_is_not_confirmed()
    {
        // Every read, including the one after the expire request, reports the link as still
        // active. Cancelling therefore fails as an API error with ExpireNotConfirmed instead of
        // claiming success.
        var plugin = new Harness(Answering.Always(HttpStatusCode.OK, "{\"id\":\"PL1\",\"status\":\"active\"}"), null);

        var failure = await Assert.ThrowsAsync<AdyenApiException>(() => plugin.Gateway.CancelAsync("PL1", None));

        Assert.Equal(AdyenFailureKind.ExpireNotConfirmed, failure.Kind);
    }

    /// <summary>
    /// Clearing the merchant account or using a key the fake refuses makes the gateway Unhealthy,
    /// while a missing HMAC key only degrades it.
    /// </summary>
    [Theory]
    [InlineData("test_merchant_account", null, PluginHealth.Unhealthy)]
    [InlineData("test_api_key", "not_the_key", PluginHealth.Unhealthy)]
    [InlineData("test_hmac_key", null, PluginHealth.Degraded)]
    public async Task Health_reports_a_missing_setting_a_refused_key_and_a_missing_hmac_key(string key, string? value, PluginHealth expected)
    {
        Assert.Equal(expected, (await new Harness((key, value)).Gateway.GetStatusAsync(None)).Health);
    }

    [Fact]
    public async Task Health_is_degraded_when_the_key_may_not_read_its_own_credential()
    {
        // Every request is answered 403, which yields Degraded rather than Unhealthy.
        var plugin = new Harness(Answering.Always(HttpStatusCode.Forbidden, "{\"errorCode\":\"forbidden\"}"), null);

        Assert.Equal(PluginHealth.Degraded, (await plugin.Gateway.GetStatusAsync(None)).Health);
    }
}
