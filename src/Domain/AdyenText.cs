namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>
/// Shortening a value that is sent to the platform.
/// </summary>
internal static class AdyenText
{
    /// <summary>Returns at most <paramref name="maxLength"/> characters, never ending inside a surrogate pair.</summary>
    public static string Truncate(string text, int maxLength)
    {
        if (text.Length <= maxLength)
        {
            return text;
        }

        // Here maxLength must be at least 1. With 0, shortened is empty and reading its last
        // character throws.
        string shortened = text[..maxLength];

        // A cut inside a surrogate pair would leave a lone high surrogate at the end, so it is dropped too.
        return char.IsHighSurrogate(shortened[^1]) ? shortened[..^1] : shortened;
    }
}
