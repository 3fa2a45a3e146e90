using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>Fingerprints of texts, so that the texts themselves need not be kept.</summary>
internal static class AdyenDigests
{
    /// <summary>
    /// The lowercase hex SHA-256 digest of the UTF-8 encoded text.
    /// </summary>
    public static string Sha256Hex(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
