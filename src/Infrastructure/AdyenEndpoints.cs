using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure;

/// <summary>
/// Where on the Adyen APIs each call lives, and the base address for the environment it was asked
/// about. Ids and references taken from runtime input are confined to a single path segment by
/// <see cref="Uri.EscapeDataString"/>.
/// </summary>
internal static class AdyenEndpoints
{
    /// <summary>Adyen's Checkout test environment.</summary>
    private const string TestBaseAddress = "https://checkout-test.adyen.com/v71";

    /// <summary>What the live URL prefix is prepended to.</summary>
    private const string LiveHostSuffix = "-checkout-live.adyenpayments.com";

    /// <summary>The Checkout API version this plugin speaks.</summary>
    private const string ApiVersion = "v71";

    private const string LivePath = "/checkout/" + ApiVersion;

    /// <summary>
    /// The management service has its own version, "v3", independent of the Checkout ApiVersion.
    /// </summary>
    private const string TestManagementBaseAddress = "https://management-test.adyen.com/v3";

    private const string LiveManagementBaseAddress = "https://management-live.adyen.com/v3";

    /// <summary>Base address for a mode. Test needs no merchant-specific URL prefix; live is built
    /// from the configured one.</summary>
    public static string BaseAddress(AdyenClientOptions options) => options.Mode switch
    {
        AdyenMode.Test => TestBaseAddress,
        AdyenMode.Live => "https://" + options.LiveUrlPrefix + LiveHostSuffix + LivePath,
        _ => throw new ArgumentOutOfRangeException(nameof(options), options.Mode, "Unknown Adyen mode."),
    };

    /// <summary>Where <c>GET /me</c> is answered: Adyen's management service rather than Checkout.</summary>
    public static string ManagementBaseAddress(AdyenMode mode) => mode switch
    {
        AdyenMode.Test => TestManagementBaseAddress,
        AdyenMode.Live => LiveManagementBaseAddress,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Adyen mode."),
    };

    /// <summary>
    /// Paths start with "/" because the base addresses end without one; they are joined as plain
    /// strings.
    /// </summary>
    public const string PaymentLinks = "/paymentLinks";
    public const string Me = "/me";

    /// <summary>
    /// Escaping keeps an id inside one segment: "a/b" is sent as "a%2Fb", not as two segments.
    /// </summary>
    public static string PaymentLink(string linkId) => PaymentLinks + "/" + Uri.EscapeDataString(linkId);

    /// <summary>The refunds endpoint of the payment identified by <paramref name="paymentReference"/>.</summary>
    public static string Refunds(string paymentReference) =>
        "/payments/" + Uri.EscapeDataString(paymentReference) + "/refunds";
}
