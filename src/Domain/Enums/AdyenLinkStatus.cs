namespace Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

/// <summary>The statuses an Adyen payment link sits in.</summary>
internal enum AdyenLinkStatus
{
    /// <summary>
    /// The status mapper reports Unknown as pending, not failed.
    /// </summary>
    Unknown = 1,
    Active = 2,
    PaymentPending = 3,
    Expired = 4,
    Completed = 5,
    Paid = 6,
}
