using System.Net;
using Renrelia.Hostpanel.Plugins.Adyen.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure;

/// <summary>
/// The questions the mode guard asks of the <i>other</i> mode: whether a payment link lives there, and
/// whether the other mode's API key is the same as this one's.
/// </summary>
internal sealed class AdyenOtherModeCheck(
    Func<string, string?> setting,
    Func<AdyenMode, IAdyenApi> createClient)
{
    /// <summary>
    /// Looks <paramref name="linkId"/> up in the mode opposite to <paramref name="mode"/> and throws an
    /// <see cref="AdyenRefusalException"/> when it is found there. A <c>404</c> from the other mode means
    /// the link does not live there; any other failure of the lookup propagates.
    /// </summary>
    public async Task ThrowWhenInTheOtherModeAsync(AdyenMode mode, string linkId, CancellationToken ct)
    {
        var other = AdyenModes.Opposite(mode);

        // A mode that was never set up cannot hold the payment; calling it would fail for a reason
        // unrelated to the one being reported.
        if (!IsSetUp(other))
        {
            return;
        }

        try
        {
            // Any successful answer counts as found; the returned link is not inspected.
            await createClient(other).GetPaymentLinkAsync(linkId, ct);
        }
        catch (AdyenApiException ex) when (ex.HttpStatus == HttpStatusCode.NotFound)
        {
            // Only a 404 clears the check. A 401, a timeout or any other failure propagates, so
            // the guard blocks rather than passes when the lookup cannot be made.
            return;
        }

        throw new AdyenRefusalException(
            AdyenFailureKind.OtherModeHasPayment,
            $"Adyen: the payment link exists in {AdyenModes.NameOf(other)} mode, but the plugin is set to "
            + $"{AdyenModes.NameOf(mode)} mode. Set the '{AdyenConfigKeys.Mode}' setting to match "
            + $"the payment.");
    }

    /// <summary>Whether the other mode's configured API key is byte-identical to <paramref name="apiKey"/>.</summary>
    public bool SharesTheKeyWithTheOtherMode(AdyenMode mode, string apiKey)
    {
        var other = AdyenModes.Opposite(mode);
        var keys = AdyenConfigKeys.For(other);

        // Ordinal comparison, so keys that differ only in letter case count as different. A
        // missing key in the other mode never matches.
        return string.Equals(setting(keys.ApiKey), apiKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether <paramref name="mode"/> holds a well-formed key, a merchant account, a URL prefix (where
    /// live needs one), and a key of its own that is not byte-identical to the other mode's.
    /// </summary>
    private bool IsSetUp(AdyenMode mode)
    {
        var keys = AdyenConfigKeys.For(mode);
        var key = setting(keys.ApiKey);

        if (key is null || !AdyenApiKeys.IsWellFormed(key))
        {
            return false;
        }

        if (setting(keys.MerchantAccount) is null)
        {
            return false;
        }

        // Live needs a valid prefix because its base address is built from it.
        if (mode != AdyenMode.Test && !AdyenUrlPrefixes.IsValid(setting(AdyenConfigKeys.LiveUrlPrefix)))
        {
            return false;
        }

        // A key shared with the current mode is not counted as set up, so no lookup is made with
        // it.
        return !SharesTheKeyWithTheOtherMode(mode, key);
    }
}
