using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>What may add a prefix to a customer's merchant subdomain in a URL this component sends on.</summary>
internal static class AdyenUrlPrefixes
{
    // Letters, digits and hyphens, with no hyphen at either end, follow the LDH rule for DNS labels
    // (https://www.rfc-editor.org/rfc/rfc5890#section-2.3.1).

    /// <summary>The longest accepted URL prefix.</summary>
    private const int MaxLength = 40;

    /// <summary>Whether a value is safe to splice into a host name in front of the platform domain.</summary>
    /// <remarks>The value is interpolated directly into a host name, so a value containing a dot would
    /// address a different host entirely.</remarks>
    public static bool IsValid(string? prefix)
        => prefix is { Length: > 0 and <= MaxLength }
            && prefix.All(static c => char.IsAsciiLetterOrDigit(c) || c == '-')
            && prefix is not ['-', ..] and not [.., '-'];
}
