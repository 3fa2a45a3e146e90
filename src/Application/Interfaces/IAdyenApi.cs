using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Adyen.Application.Interfaces;

/// <summary>The Adyen calls this plugin makes.</summary>
internal interface IAdyenApi
{
    Task<AdyenPaymentLink> CreatePaymentLinkAsync(
        PaymentInstruction instruction,
        string reference,
        AdyenCurrency currency,
        AdyenLinkOptions options,
        CancellationToken ct);

    /// <summary>
    /// The answer can name another link, which is why the mapper checks it against the requested
    /// id.
    /// </summary>
    Task<AdyenPaymentLink> GetPaymentLinkAsync(string linkId, CancellationToken ct);

    /// <summary>
    /// Returns the link as it stands after the request, so the caller can see its status rather
    /// than assume it expired.
    /// </summary>
    Task<AdyenPaymentLink> ExpirePaymentLinkAsync(string linkId, CancellationToken ct);

    /// <param name="paymentReference">
    /// The PSP reference of the authorisation the payment link created.
    /// </param>
    Task<AdyenRefund> CreateRefundAsync(
        string paymentReference,
        AdyenCurrency currency,
        long amountMinor,
        string hostRefundId,
        string idempotencyKey,
        CancellationToken ct);

    /// <summary>
    /// Checks the configured API key and the merchant account it is kept for.
    /// </summary>
    Task VerifyApiKeyAsync(CancellationToken ct);
}
