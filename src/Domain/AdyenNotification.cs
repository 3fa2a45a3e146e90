using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>One notification item, already unwrapped from its envelope.</summary>
internal sealed record AdyenNotification(
    bool? Live,
    string? PspReference,
    string? OriginalReference,
    string? MerchantAccountCode,
    string? MerchantReference,
    string? AmountValue,
    string? AmountCurrency,
    string? EventCode,
    bool? Success,
    string? Signature)
{
    /// <summary>Whether this notification reports a payment that authorised successfully.</summary>
    /// <remarks>What makes a result worth recording is being a parseable authorisation that reported
    /// success — everything else, whatever it says, has no monetary effect.</remarks>
    public bool IsSuccessfulAuthorisation()
        => AdyenWire.ReadEventCode(EventCode) == AdyenEventCode.Authorisation && Success == true;
}
