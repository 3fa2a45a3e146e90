using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Dtos;

/// <summary>A shopper name on the wire: its first and last name.</summary>
internal sealed record AdyenShopperNameWire(
    [property: JsonPropertyName("firstName")] string FirstName,
    [property: JsonPropertyName("lastName")] string LastName);
