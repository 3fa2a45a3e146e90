using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>One billing contact's name, already divided into the two parts the platform asks for.</summary>
internal sealed record AdyenShopperName(string FirstName, string LastName)
{
    /// <summary>Each part is sent as its own string, and no longer than this, in characters (VARCHAR(80)).</summary>
    /// <remarks>See
    /// <see href="https://docs.adyen.com/api-explorer/Checkout/latest/post/paymentLinks#request-shopperName-firstName">firstName</see>
    /// and
    /// <see href="https://docs.adyen.com/api-explorer/Checkout/latest/post/paymentLinks#request-shopperName-lastName">lastName</see>.</remarks>
    public const int MaxLength = 80;

    /// <summary>Splits a whole name at its first whitespace run: the first part answers to firstName,
    /// the rest as one answers to lastName.</summary>
    /// <returns>The two divided name parts, or <c>null</c> when the name has fewer than two words.</returns>
    /// <remarks>
    /// A name of a single word has nothing to send as its last name, so it is not guessed at.
    /// </remarks>
    public static AdyenShopperName? From(string? fullName)
    {
        // An empty separator array splits on any whitespace, and RemoveEmptyEntries collapses
        // runs. A null or blank name gives no parts and so returns null.
        string[] parts = (fullName ?? string.Empty).Split(Array.Empty<char>(),
            StringSplitOptions.RemoveEmptyEntries);
        // The rest is rejoined with single spaces, so "Ana  Maria\tSouza" gives "Ana" and "Maria
        // Souza". Each part is truncated separately to 80.
        return parts.Length < 2 ? null
            : new(AdyenText.Truncate(parts[0], MaxLength),
                AdyenText.Truncate(string.Join(' ', parts[1..]), MaxLength));
    }
}
