using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Adyen.Application;

/// <summary>
/// Turns an Adyen payment link's status into the state reported to the host. A state that settles
/// the order is only taken as such when the link answers for the requested id.
/// </summary>
internal static class AdyenPaymentLinkStatusMapper
{
    public static GatewayPaymentStatus Map(
        AdyenPaymentLink link,
        string requestedId,
        string paymentReference,
        ILogger logger)
    {
        AdyenLinkStatus linkStatus = AdyenWire.ReadLinkStatus(link.Status);
        string word = AdyenWire.WordOf(linkStatus);

        // Only the states that settle the order need the id check. A link answered for another id
        // never marks the order paid or failed; Active and pending links are reported as pending
        // anyway.
        if ((linkStatus == AdyenLinkStatus.Expired || linkStatus == AdyenLinkStatus.Completed
                || linkStatus == AdyenLinkStatus.Paid)
            && !link.IsFor(requestedId))
        {
            return Unusable(requestedId, word, logger);
        }

        // The default arm is only reached by a value outside the enum.
        return linkStatus switch
        {
            AdyenLinkStatus.Completed or AdyenLinkStatus.Paid
                => MapPaid(link, requestedId, word, paymentReference, logger),
            AdyenLinkStatus.Expired
                => new GatewayPaymentStatus(GatewayPaymentState.Failed, null, word, null, null, null),

            // An Unknown status is Adyen naming a state this plugin does not know yet, the
            // same as a status this plugin does not use, so it waits instead of pausing the
            // order for good.
            AdyenLinkStatus.Unknown or AdyenLinkStatus.Active or AdyenLinkStatus.PaymentPending
                => new GatewayPaymentStatus(GatewayPaymentState.Pending, null, word, null, null, null),

            _ => throw new ArgumentOutOfRangeException(
                nameof(link), linkStatus, "Unknown Adyen link status."),
        };
    }

    /// <summary>
    /// Whether the link has been paid. Expired is not paid, whatever figures the link carries.
    /// </summary>
    public static bool IsPaid(AdyenPaymentLink link)
    {
        AdyenLinkStatus status = AdyenWire.ReadLinkStatus(link.Status);
        return status is AdyenLinkStatus.Completed or AdyenLinkStatus.Paid;
    }

    private static GatewayPaymentStatus MapPaid(
        AdyenPaymentLink link,
        string requestedId,
        string word,
        string paymentReference,
        ILogger logger)
    {
        // Without a known currency and an amount, a paid state has no figure to report, so it goes
        // the same way as a mismatched id.
        AdyenCurrency? currency = AdyenCurrencies.FromAlpha(link.CurrencyCode);
        if (currency is null || link.AmountMinor is null)
        {
            return Unusable(requestedId, word, logger);
        }

        // A blank or missing reference falls back to the link id, so a paid state always carries a
        // reference.
        string reference = string.IsNullOrWhiteSpace(paymentReference) ? link.Id : paymentReference;
        return new GatewayPaymentStatus(
            GatewayPaymentState.Paid, reference, word, link.AmountMinor, currency.Numeric, null);
    }

    private static GatewayPaymentStatus Unusable(string requestedId, string word, ILogger logger)
    {
        // A final state that does not check out is answered as pending rather than as paid
        // or failed.
        logger.LogWarning(
            "Adyen payment link {LinkId} reports a final state but its id, currency or amount "
            + "does not check out, so it is reported as pending", requestedId);
        return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, word, null, null, null);
    }
}
