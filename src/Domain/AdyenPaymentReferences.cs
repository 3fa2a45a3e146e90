using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>
/// The one place this component mints and reads the reference it sends to the platform, and the one place
/// it derives the cache key that an opaque platform reference is looked up under.
/// </summary>
internal static class AdyenPaymentReferences
{
    /// <summary>Present on every reference this component creates and on no other value.</summary>
    public const string Prefix = "hostpanel-";

    /// <summary>The platform's documented bound on a <c>merchantReference</c> (VARCHAR(80)).</summary>
    /// <remarks>See <see href="https://docs.adyen.com/api-explorer/Checkout/latest/post/paymentLinks">paymentLinks.merchantReference</see>.</remarks>
    public const int MaxReferenceLength = 80;

    /// <summary>Domain namespace folded into the cache key, so a digest cannot collide with anything else in the cache.</summary>
    private const string KeyPrefix = "adyen:psp:";

    /// <summary>Digest length retained from SHA-256, in lowercase hexadecimal characters.</summary>
    public const int DigestLength = 32;

    /// <summary>The longest order number that still yields a platform-acceptable reference.</summary>
    public static int MaxOrderNumberLength => MaxReferenceLength - Prefix.Length;

    /// <summary>The reference this component sends for a given HostPanel order.</summary>
    /// <exception cref="ArgumentException">
    /// The order number is empty or too long to be represented within the platform's reference bound.
    /// Silently truncating it would send a different reference than the one this component records.
    /// </exception>
    public static string ForOrder(string orderNumber)
    {
        // Whitespace-only counts as empty. MaxOrderNumberLength is 80 minus the 10 characters of
        // "hostpanel-", so 70. A 70-character order number yields exactly 80 characters, and 71
        // throws.
        if (string.IsNullOrWhiteSpace(orderNumber) || orderNumber.Length > MaxOrderNumberLength)
        {
            throw new ArgumentException($"The order number must be 1 to {MaxOrderNumberLength} characters.", nameof(orderNumber));
        }

        // For example, order "1234" becomes "hostpanel-1234", 14 characters. This is the shape
        // IsOwn recognises: the prefix, at least one more character, and no more than 80 in all.
        return Prefix + orderNumber;
    }

    /// <summary>Whether a reference was created by this component and so carries its prefix.</summary>
    /// <remarks>
    /// A reference that is not ours means there is nothing of this component to apply the event to.
    /// </remarks>
    public static bool IsOwn(string? merchantReference)
        => merchantReference is { Length: > 0 and <= MaxReferenceLength }
            && merchantReference.StartsWith(Prefix, StringComparison.Ordinal)
            && merchantReference.Length > Prefix.Length;

    /// <summary>
    /// The short, stable digest of a reference, used for cache keys in place of the full string.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="merchantReference"/> is empty or whitespace.</exception>
    /// <returns>
    /// <see cref="DigestLength"/> lowercase hexadecimal characters.
    /// </returns>
    public static string DigestOf(string merchantReference)
    {
        // A null reference also throws, so every cache key comes from a non-blank reference.
        ArgumentException.ThrowIfNullOrWhiteSpace(merchantReference);
        // Keeps the first 32 characters, 128 bits of hex. IsDigest accepts only lowercase hex of
        // exactly DigestLength, so changing the length or the casing changes which identifiers are
        // treated as digests.
        return AdyenDigests.Sha256Hex(merchantReference)[..DigestLength];
    }

    /// <summary>
    /// Whether an identifier already has the shape of a digest minted by <see cref="DigestOf"/>.
    /// </summary>
    public static bool IsDigest(string text)
        => text.Length == DigestLength && text.All(static character
            => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>The cache key under which the reference's order association is stored.</summary>
    public static string KeyFor(string merchantReference)
        => KeyPrefix + DigestOf(merchantReference);

    /// <summary>The cache key for an already-computed digest.</summary>
    public static string KeyOfDigest(string digest)
        => KeyPrefix + digest;
}
