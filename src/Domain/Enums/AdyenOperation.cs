namespace Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

/// <summary>The calls this plugin makes to Adyen.</summary>
internal enum AdyenOperation
{
    /// <summary>
    /// Starts at 1, so a default value names no call.
    /// </summary>
    CreatePaymentLink = 1,
    GetPaymentLink = 2,
    ExpirePaymentLink = 3,
    CreateRefund = 4,
    VerifyApiKey = 5,
}
