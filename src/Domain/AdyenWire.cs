using System;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>Wire-vocabulary translations kept out of the gateway mechanics.</summary>
internal static class AdyenWire
{
    /// <summary>Wire value of the expired status.</summary>
    public const string ExpiredWord = "expired";

    /// <summary>Wire value of the unknown status.</summary>
    public const string UnknownWord = "unknown";

    /// <summary>Wire value of the active status.</summary>
    private const string ActiveWord = "active";

    /// <summary>Wire value of the awaiting-payment status.</summary>
    private const string PaymentPendingWord = "paymentPending";

    /// <summary>Wire value of the fully captured link status.</summary>
    private const string CompletedWord = "completed";

    /// <summary>Wire value of the captured-and-paid link status.</summary>
    private const string PaidWord = "paid";

    /// <summary>Wire value of the authorisation event code.</summary>
    private const string AuthorisationWord = "AUTHORISATION";

    /// <summary>Wire value of the refund event code.</summary>
    private const string RefundWord = "REFUND";

    /// <summary>Wire value of the cancellation event code.</summary>
    private const string CancellationWord = "CANCELLATION";

    /// <summary>Wire value of the chargeback event code.</summary>
    private const string ChargebackWord = "CHARGEBACK";

    /// <summary>Wire value of the notification-of-chargeback event code.</summary>
    private const string NotificationOfChargebackWord = "NOTIFICATION_OF_CHARGEBACK";

    /// <summary>Wire value of the request-for-information event code.</summary>
    private const string RequestForInformationWord = "REQUEST_FOR_INFORMATION";

    /// <summary>Wire value of the recurring-contract event code.</summary>
    private const string RecurringContractWord = "RECURRING_CONTRACT";

    /// <summary>Wire value of the received refund status.</summary>
    private const string ReceivedWord = "received";

    /// <summary>Reads the vendor's link status wording; an unheard-of word reaches
    /// the handler as unknown.</summary>
    public static AdyenLinkStatus ReadLinkStatus(string? raw) => raw switch
    {
        ActiveWord => AdyenLinkStatus.Active,
        PaymentPendingWord => AdyenLinkStatus.PaymentPending,
        ExpiredWord => AdyenLinkStatus.Expired,
        CompletedWord => AdyenLinkStatus.Completed,
        PaidWord => AdyenLinkStatus.Paid,
        _ => AdyenLinkStatus.Unknown,
    };

    /// <summary>The vendor's wording for a link status; the inverse of ReadLinkStatus.</summary>
    public static string WordOf(AdyenLinkStatus status) => status switch
    {
        AdyenLinkStatus.Active => ActiveWord,
        AdyenLinkStatus.PaymentPending => PaymentPendingWord,
        AdyenLinkStatus.Expired => ExpiredWord,
        AdyenLinkStatus.Completed => CompletedWord,
        AdyenLinkStatus.Paid => PaidWord,
        AdyenLinkStatus.Unknown => UnknownWord,
        _ => throw new ArgumentOutOfRangeException(
            nameof(status), status, "Unknown Adyen link status."),
    };

    /// <summary>Reads the vendor's notification event code; an unheard-of code
    /// reaches the handler as unknown.</summary>
    public static AdyenEventCode ReadEventCode(string? raw) => raw switch
    {
        AuthorisationWord => AdyenEventCode.Authorisation,
        RefundWord => AdyenEventCode.Refund,
        CancellationWord => AdyenEventCode.Cancellation,
        ChargebackWord => AdyenEventCode.Chargeback,
        NotificationOfChargebackWord => AdyenEventCode.NotificationOfChargeback,
        RequestForInformationWord => AdyenEventCode.RequestForInformation,
        RecurringContractWord => AdyenEventCode.RecurringContract,
        _ => AdyenEventCode.Unknown,
    };

    /// <summary>Reads the vendor's refund status wording; an unheard-of word
    /// reaches the handler as unknown.</summary>
    public static AdyenRefundStatus ReadRefundStatus(string? raw) => raw == ReceivedWord
        ? AdyenRefundStatus.Received
        : AdyenRefundStatus.Unknown;
}
