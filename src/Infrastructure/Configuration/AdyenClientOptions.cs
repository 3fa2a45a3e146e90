/*
 * Holds the API key, merchant account and live URL prefix for one Adyen mode, checked once at
 * construction. A malformed key, or an invalid prefix in live mode, throws AdyenRefusalException
 * with SettingInvalid naming the setting; a blank merchant account throws an argument exception
 * instead.
 */
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Configuration;

/// <summary>Everything the Adyen client needs for one mode, validated on construction.</summary>
internal sealed class AdyenClientOptions
{
    public AdyenClientOptions(
        AdyenMode mode,
        string apiKey,
        string merchantAccount,
        string? liveUrlPrefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(merchantAccount);
        if (!AdyenApiKeys.IsWellFormed(apiKey))
        {
            // The message names the setting key, never the key's value.
            throw new AdyenRefusalException(
                AdyenFailureKind.SettingInvalid,
                "Adyen: the '" + AdyenConfigKeys.For(mode).ApiKey +
                "' setting holds characters an API key never has.");
        }

        // The live host is merchant specific, so live mode needs a valid prefix.
        if (mode == AdyenMode.Live && !AdyenUrlPrefixes.IsValid(liveUrlPrefix))
        {
            throw new AdyenRefusalException(
                AdyenFailureKind.SettingInvalid,
                $"Adyen: the '{AdyenConfigKeys.LiveUrlPrefix}' setting must be the live URL prefix of the merchant "
                + "account, made of letters, digits and hyphens.");
        }

        Mode = mode;
        ApiKey = apiKey;
        MerchantAccount = merchantAccount;
        // A prefix given in test mode is dropped, so LiveUrlPrefix is non-null only in live mode,
        // after passing IsValid.
        LiveUrlPrefix = mode == AdyenMode.Live ? liveUrlPrefix : null;
    }

    public AdyenMode Mode { get; }

    public string ApiKey { get; }

    public string MerchantAccount { get; }

    public string? LiveUrlPrefix { get; }
}
