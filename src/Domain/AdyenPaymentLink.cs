using System;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>A payment link as returned by the platform.</summary>
internal sealed record AdyenPaymentLink(
    string Id,
    string? Status,
    string? Url,
    string? Reference,
    string? CurrencyCode,
    long? AmountMinor,
    DateTimeOffset? UpdatedAt = null)
{
    /// <summary>Whether this record answers a question asked about the requested link.</summary>
    public bool IsFor(string requestedId)
        => string.Equals(Id, requestedId, StringComparison.Ordinal);
}
