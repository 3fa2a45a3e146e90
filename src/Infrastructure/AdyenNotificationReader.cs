using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Adyen.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure;

internal sealed class AdyenNotificationReader : IAdyenNotificationReader
{
    public IReadOnlyList<AdyenNotification>? Read(ReadOnlySpan<byte> body) =>
        Deserialize(body)?.ToDomain();

    private static AdyenNotificationEnvelopeWire? Deserialize(ReadOnlySpan<byte> body)
    {
        try
        {
            return JsonSerializer.Deserialize<AdyenNotificationEnvelopeWire>(body);
        }
        catch (JsonException)
        {
            // Malformed JSON yields null instead of an exception, so the caller gets the same null
            // here as for a body that is the JSON literal null.
            return null;
        }
    }
}
