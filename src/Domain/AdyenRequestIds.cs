using System;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>The request identifiers this component puts on the wire, derived from what each one is about.</summary>
internal static class AdyenRequestIds
{
    private const string PaymentLinkScope = "paymentlink";
    private const string RefundScope = "refund";

    // The separator can never occur in a scope, so two different (scope, text) pairs cannot collide.
    private const char ScopeSeparator = '\n';

    /// <summary>The identifier for creating this payment link, derived from its exact wire bytes.</summary>
    public static string ForPaymentLink(string requestBody)
        => Digest(PaymentLinkScope, requestBody);

    /// <summary>A fresh identifier for a newly created refund.</summary>
    public static string ForRefund()
        => Digest(RefundScope, Guid.NewGuid().ToString("N"));

    /// <summary>The identifier for an operation that names its refund, derived from its identity.</summary>
    public static string ForRefund(string refundId)
    {
        // A blank id would otherwise map every such call to the digest of "refund\n" alone.
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);
        return Digest(RefundScope, refundId);
    }

    /// <summary>
    /// The same scope and text always give the same identifier. Resending an identical payment-link
    /// body therefore reuses its identifier, while the parameterless ForRefund gets a new GUID and
    /// so a new identifier on each call.
    /// </summary>
    private static string Digest(string scope, string text)
        => AdyenDigests.Sha256Hex(scope + ScopeSeparator + text);
}
