// A stand-in for HostPanel's plugin SDK, not the SDK itself: only what the plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>What the host calls on a payment plugin.</summary>
public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the currency the plugin charges in.</summary>
    string CurrencyCode { get; }

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);

    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);

    Task<PaymentCancelResult> CancelAsync(string gatewayOrderId, CancellationToken ct);
}

/// <summary>The order the host wants paid.</summary>
public sealed record PaymentInstruction(
    string OrderNumber,
    long AmountMinor,
    string ReturnUrl,
    string? Description = null,
    string? Language = null,
    string? PayerEmail = null,
    string? PayerName = null,
    string? BillingCountry = null,
    IReadOnlyList<PaymentInvoiceLine>? Lines = null);

/// <summary>One line of the invoice being paid.</summary>
public sealed record PaymentInvoiceLine(string Description, decimal Quantity, long UnitAmountMinor);

/// <summary>Where the host sends the customer to pay, and the id it asks about later.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

/// <summary>The state of a payment as the gateway reports it.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? PaymentReference = null,
    string? GatewayStatus = null,
    long? AmountMinor = null,
    string? CurrencyNumeric = null,
    string? ErrorCode = null);

/// <summary>A refund the host asks for.</summary>
public sealed record RefundInstruction(
    string GatewayOrderId,
    long AmountMinor,
    string RefundId,
    long AlreadyRefundedMinor = 0,
    string? TransactionId = null);

/// <summary>What cancelling a payment came to.</summary>
public sealed record PaymentCancelResult(PaymentCancelOutcome Outcome, string GatewayOrderId);
