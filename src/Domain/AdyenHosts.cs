namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>
/// What the plugin is willing to send the API keys to, and to send the player to.
/// </summary>
internal static class AdyenHosts
{
    /// <summary>
    /// The domains an Adyen host must be, or be a subdomain of, such as
    /// 'checkout-live.adyen.com' or 'pal-live.adyen.com'.
    /// </summary>
    private static readonly string[] Domains = ["adyen.link", "adyen.com"];

    /// <summary>
    /// Whether the URL is absolute, uses the https scheme, and has a host that is one of the
    /// domains exactly or ends in '.' followed by one of them.
    /// </summary>
    public static bool IsAdyenHttpsUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && Domains.Any(domain => uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
}
