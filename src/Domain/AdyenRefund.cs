namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>A refund as returned by the platform.</summary>
internal sealed record AdyenRefund(string Id, string? PaymentId, string? Status);
