using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Configuration;

/// <summary>
/// The setting names of this plugin, centralised. They match the HostPanel form keys.
/// </summary>
internal static class AdyenConfigKeys
{
    public const string Mode = "mode";
    public const string Currency = "currency";

    /// <summary>
    /// Each mode's per-mode keys are grouped into AdyenModeKeys below, so adding one means changing
    /// the record and both instances.
    /// </summary>
    public const string TestApiKey = "test_api_key";
    public const string TestMerchantAccount = "test_merchant_account";
    public const string TestHmacKey = "test_hmac_key";

    public const string LiveApiKey = "live_api_key";
    public const string LiveMerchantAccount = "live_merchant_account";
    public const string LiveHmacKey = "live_hmac_key";
    /// <summary>
    /// This key has no test counterpart and is not in AdyenModeKeys.
    /// </summary>
    public const string LiveUrlPrefix = "live_url_prefix";

    public const string LinkExpiryDays = "link_expiry_days";
    public const string AllowedPaymentMethods = "allowed_payment_methods";
    public const string BlockedPaymentMethods = "blocked_payment_methods";

    /// <summary>
    /// Built once, so For returns the same instance for a mode on every call.
    /// </summary>
    private static readonly AdyenModeKeys Test =
        new(TestApiKey, TestMerchantAccount, TestHmacKey);

    private static readonly AdyenModeKeys Live =
        new(LiveApiKey, LiveMerchantAccount, LiveHmacKey);

    /// <summary>The keys of one mode.</summary>
    public static AdyenModeKeys For(AdyenMode mode) => mode switch
    {
        AdyenMode.Test => Test,
        AdyenMode.Live => Live,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Adyen mode."),
    };
}

/// <summary>The three keys of one mode.</summary>
internal sealed record AdyenModeKeys(string ApiKey, string MerchantAccount, string HmacKey);
