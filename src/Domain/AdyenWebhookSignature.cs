using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>The HMAC-SHA256 check Adyen signs each push notification with.</summary>
internal static class AdyenWebhookSignature
{
    /// <summary>Separator between the signed fields in the signed string.</summary>
    private const string FieldSeparator = ":";

    /// <summary>Character Adyen writes before a reserved separator.</summary>
    private const string EscapeCharacter = "\\";

    /// <summary>Wire text of a true success flag.</summary>
    private const string TrueText = "true";

    /// <summary>Wire text of a false success flag.</summary>
    private const string FalseText = "false";

    /// <summary>
    /// True when <paramref name="hexKey"/> is a non-empty, even-length run of hexadecimal
    /// digits.
    /// </summary>
    public static bool IsWellFormedKey(string hexKey) =>
        hexKey is { Length: > 0 } && hexKey.Length % 2 == 0 && hexKey.All(Uri.IsHexDigit);

    /// <summary>
    /// True when <paramref name="item"/> carries a signature matching a well-formed
    /// <paramref name="hexKey"/>.
    /// </summary>
    public static bool IsValid(AdyenNotification item, string hexKey)
    {
        // Rejecting bad keys here keeps Convert.FromHexString in Compute from throwing on
        // odd-length or non-hex keys.
        if (!IsWellFormedKey(hexKey) || string.IsNullOrEmpty(item.Signature))
        {
            return false;
        }

        // Comparing base64 text rather than decoded bytes makes a malformed presented signature
        // fail instead of throw.
        byte[] expected = Encoding.UTF8.GetBytes(Compute(item, hexKey));
        byte[] presented = Encoding.UTF8.GetBytes(item.Signature);
        // Timing doesn't depend on where the bytes first differ; unequal lengths return false.
        return CryptographicOperations.FixedTimeEquals(expected, presented);
    }

    private static string Compute(AdyenNotification item, string hexKey) =>
        Convert.ToBase64String(
            HMACSHA256.HashData(
                Convert.FromHexString(hexKey),
                Encoding.UTF8.GetBytes(SignedString(item))));

    private static string SignedString(AdyenNotification item)
    {
        // Field order is part of the signature. Null fields and a missing success flag sign as
        // empty fields, so the separators stay in place.
        string[] fields =
        {
            Escape(item.PspReference),
            Escape(item.OriginalReference),
            Escape(item.MerchantAccountCode),
            Escape(item.MerchantReference),
            Escape(item.AmountValue),
            Escape(item.AmountCurrency),
            Escape(item.EventCode),
            item.Success is { } success ? (success ? TrueText : FalseText) : string.Empty,
        };
        // E.g. "p:o:m:r:1000:EUR:AUTHORISATION:true"; escaping stops a colon inside a field from
        // shifting the field boundaries.
        return string.Join(FieldSeparator, fields);
    }

    /// <summary>Adyen's escape rule: backslash doubles, then the colon separator gets a backslash prefix.</summary>
    private static string Escape(string field) =>
        (field ?? string.Empty)
            .Replace(EscapeCharacter, EscapeCharacter + EscapeCharacter, StringComparison.Ordinal)
            .Replace(FieldSeparator, EscapeCharacter + FieldSeparator, StringComparison.Ordinal);
}
