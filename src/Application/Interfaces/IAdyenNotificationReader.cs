using Renrelia.Hostpanel.Plugins.Adyen.Domain;

namespace Renrelia.Hostpanel.Plugins.Adyen.Application.Interfaces;

/// <summary>
/// Reads the notification items out of the request body Adyen sends with its webhook.
/// Returns null for a body that is not readable, and an empty list for one without an item.
/// </summary>
internal interface IAdyenNotificationReader
{
    /// <summary>
    /// The endpoint refuses null and an empty list alike, with the same 400.
    /// </summary>
    IReadOnlyList<AdyenNotification>? Read(ReadOnlySpan<byte> body);
}
