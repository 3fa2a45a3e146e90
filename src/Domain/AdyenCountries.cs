namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>
/// Normalises country values, whether they come from the merchant's setting or from HostPanel,
/// to the ISO 3166-1 alpha-2 form.
/// </summary>
internal static class AdyenCountries
{
    /// <summary>The upper-case alpha-2 code, or null when the value is not one.</summary>
    public static string? Normalize(string? country)
    {
        // Trimmed first so " nl " normalises to "NL"; a null input stays null and yields null.
        var trimmed = country?.Trim();
        return trimmed is { Length: 2 } && trimmed.All(char.IsAsciiLetter)
            ? trimmed.ToUpperInvariant()
            : null;
    }
}
