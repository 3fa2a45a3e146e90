namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>
/// Shape checks for Adyen API keys.
/// </summary>
internal static class AdyenApiKeys
{
    /// <summary>
    /// Whether the key is non-empty and made only of printable ASCII characters other than the
    /// space: a whitespace, a line break or a control character in it would break the request.
    /// </summary>
    public static bool IsWellFormed(string key)
        => key.Length > 0 && key.All(c => c is > ' ' and < (char)127);
}
