namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>
/// Shape check for error codes read from Adyen's responses before they are passed on.
/// </summary>
internal static class AdyenErrorCodes
{
    /// <summary>The longest code accepted.</summary>
    public const int MaxLength = 32;

    /// <summary>
    /// The code of a refusal body only when it is a bounded code token: letters, digits and
    /// '_' '-' '.', non empty, at most <see cref="MaxLength"/>. Null otherwise.
    /// </summary>
    public static string? Read(string? raw)
    {
        // A code that is too long or has another character is refused whole, never truncated or
        // cleaned, so a 33 character code yields null.
        if (raw is null || raw.Length is 0 or > MaxLength || !raw.All(IsTokenCharacter))
        {
            return null;
        }

        // The code is returned as read, its case kept.
        return raw;
    }

    private static bool IsTokenCharacter(char character)
        => character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
            or '_' or '-' or '.';
}
