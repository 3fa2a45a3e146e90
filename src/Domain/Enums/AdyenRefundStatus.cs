namespace Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

/// <summary>The statuses an Adyen refund sits in as far as this plugin needs to know.</summary>
internal enum AdyenRefundStatus
{
    /// <summary>
    /// Starts at 1, so a default value is neither Unknown nor Received.
    /// </summary>
    Unknown = 1,

    /// <summary>
    /// The refund is queued; it is returned to the buyer's account afterwards
    /// and not before, so the amount is not repaid yet at this point.
    /// </summary>
    Received = 2,
}
