using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>
/// The settings that travel on every Pay Link this plugin creates.
/// </summary>
/// <param name="ExpiresAt">When the link stops being payable, null when no expiry is set.</param>
/// <param name="AllowedPaymentMethods">Allow list of Adyen payment method codes, lowercase, in order.</param>
/// <param name="BlockedPaymentMethods">Deny list of Adyen payment method codes, lowercase, in order.</param>
internal sealed record AdyenLinkOptions(
    DateTimeOffset? ExpiresAt,
    IReadOnlyList<string> AllowedPaymentMethods,
    IReadOnlyList<string> BlockedPaymentMethods)
{
    /// <summary>The smallest expiry in days that is accepted.</summary>
    public const int MinExpiryDays = 1;

    /// <summary>
    /// The largest expiry in days that is accepted.
    /// </summary>
    public const int MaxExpiryDays = 69;

    /// <summary>
    /// The default options: no allow list, no deny list, no expiry of its own.
    /// </summary>
    public static AdyenLinkOptions Default { get; } = new(null, [], []);

    /// <summary>
    /// The settings turned into the options the link is created with. A blank, malformed or
    /// out of range expiry becomes no expiry at all; the method lists are trimmed, lower-cased,
    /// filtered to the shape of a method code, deduplicated and capped.
    /// </summary>
    public static AdyenLinkOptions FromSettings(
        string? expiryDays,
        string? allowedMethods,
        string? blockedMethods,
        DateTimeOffset now)
        => new(
            ExpiresAt: ExpiryFor(expiryDays, now),
            AllowedPaymentMethods: Methods(allowedMethods),
            BlockedPaymentMethods: Methods(blockedMethods));

    /// <summary>When a link created now stops being payable, or null when the expiry is blank or malformed.</summary>
    /// <remarks>
    /// The expiry is measured from the start of the current UTC day and runs one day past the
    /// given count, so the link stays payable for at least that many full days from now.
    /// </remarks>
    private static DateTimeOffset? ExpiryFor(string? expiryDays, DateTimeOffset now)
    {
        // NumberStyles.None allows no sign, separator or whitespace, hence the trim; "+5", "1,000"
        // and "7.0" all give null, as does 0 or 70.
        if (!int.TryParse(expiryDays?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var days)
            || days is < MinExpiryDays or > MaxExpiryDays)
        {
            return null;
        }

        // An offset of zero keeps the result in UTC whatever offset now carries. With now at 18:30
        // UTC on day D and days 3, the result is midnight starting day D+4, 77.5 hours ahead; 69
        // days gives midnight 70 days after today's start.
        var today = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        return today.AddDays(days + 1);
    }

    /// <summary>The method codes of a comma separated list.</summary>
    private static string[] Methods(string? raw)
        => (raw ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(method => method.ToLowerInvariant())
            .Where(method => method.Length <= MaxMethodLength
                && method.All(IsMethodCharacter))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxMethods)
            .ToArray();

    /// <summary>
    /// Only lower case letters pass because entries are lower-cased before this check, so "Visa" in
    /// the setting is kept as "visa".
    /// </summary>
    private static bool IsMethodCharacter(char character)
        => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character is '-' or '.' or '_';

    /// <summary>The longest method code accepted.</summary>
    private const int MaxMethodLength = 50;

    /// <summary>
    /// The cap on the number of codes in each list.
    /// </summary>
    private const int MaxMethods = 50;
}
