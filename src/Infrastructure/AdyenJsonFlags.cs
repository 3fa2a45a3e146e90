using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure;

/// <summary>
/// Reads one loose boolean flag off a JSON value. A flag may arrive as a genuine JSON boolean or as its
/// string spelling; both are accepted.
/// </summary>
internal static class AdyenJsonFlags
{
    /// <summary>
    /// Reads <paramref name="element"/> as a loose boolean by JSON kind.
    /// <list type="bullet">
    /// <item><term><see cref="JsonValueKind.True"/> / <see cref="JsonValueKind.False"/></term>
    /// <description>the literal value.</description></item>
    /// <item><term><see cref="JsonValueKind.String"/></term>
    /// <description>the case-insensitive <c>"true"</c> / <c>"false"</c> spelling via
    /// <see cref="bool.TryParse(string?, out bool)"/>; any other text is <c>null</c>.</description></item>
    /// <item><term>any other kind (a number, an object)</term>
    /// <description><c>null</c>.</description></item>
    /// </list>
    /// An absent element also returns <c>null</c>, so the caller's own fallback applies.
    /// </summary>
    public static bool? Read(JsonElement? element)
    {
        // A missing element and a JSON null both lead to null here, or through the default arm.
        if (element is not { } json)
        {
            return null;
        }

        // Only the words true and false in a string count. For example, "yes" or "1" gives null,
        // and so does the number 1.
        return json.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(json.GetString(), out var parsed) ? parsed : null,
            _ => null,
        };
    }
}
