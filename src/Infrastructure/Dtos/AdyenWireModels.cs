using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Dtos;

/// <summary>
/// Shared Adyen wire primitives — the amount object (<c>{ currency, value }</c>) and the
/// nested error body.
/// </summary>
/// <remarks>
/// <para>
/// The amount's <c>value</c> is kept as a raw <see cref="JsonElement"/> on the wire model so
/// it is never re-encoded through a cast. Adapters that need the minor-unit integer call
/// <see cref="ToMinor"/>, which returns <c>null</c> for any payload that isn't a positive integer.
/// </para>
/// </remarks>
internal sealed record AdyenAmountWire(
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("value")] JsonElement? Value)
{
    /// <summary>Build the request amount object for a given integer minor-unit payload.</summary>
    public static AdyenAmountWire Of(string currency, long amountMinor) =>
        new(currency, JsonSerializer.SerializeToElement(amountMinor));

    /// <summary>Read <c>value</c> back as an integer minor-unit count, or <c>null</c> when absent / not a positive integer.</summary>
    public long? ToMinor()
    {
        // The kind check must come first because TryGetInt64 throws on a non-number element rather
        // than returning false. TryGetInt64 also returns false for fractions and for numbers
        // outside the long range, and n > 0 then drops zero and negatives. For example, 1250 gives
        // 1250, while 0, -5 and 12.5 all give null.
        if (Value is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out long n) && n > 0)
            return n;
        // This covers an absent value, a JSON null, and a quoted number such as "1250", whose kind
        // is String and so is never parsed. Callers therefore see a single null for every
        // malformed amount and never an exception.
        return null;
    }

    /// <summary>Read <c>value</c> back as its raw text (for logging only — never re-encoded).</summary>
    public string? ValueText() =>
        Value is { ValueKind: JsonValueKind.Number } v ? v.GetRawText() : null;
}

/// <summary>Wire shape for <c>POST /paymentLinks</c>.</summary>
/// <remarks>
/// <para>
/// <c>shopperLocale</c>, <c>shopperEmail</c>, <c>expiresAt</c>,
/// <c>allowedPaymentMethods</c>, <c>blockedPaymentMethods</c>, <c>shopperName</c>,
/// <c>countryCode</c> and <c>lineItems</c> are optional fields. All are
/// <c>[JsonIgnore(WhenWritingNull)]</c> so they are left off the wire when not set.
/// </para>
/// </remarks>
internal sealed record AdyenCreateLinkWire(
    [property: JsonPropertyName("amount")] AdyenAmountWire Amount,
    [property: JsonPropertyName("merchantAccount")] string MerchantAccount,
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("returnUrl")] string ReturnUrl,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("shopperLocale"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ShopperLocale,
    [property: JsonPropertyName("shopperEmail"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ShopperEmail,
    [property: JsonPropertyName("expiresAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExpiresAt,
    [property: JsonPropertyName("allowedPaymentMethods"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? AllowedPaymentMethods,
    [property: JsonPropertyName("blockedPaymentMethods"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? BlockedPaymentMethods,
    [property: JsonPropertyName("shopperName"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AdyenShopperNameWire? ShopperName,
    [property: JsonPropertyName("countryCode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CountryCode,
    [property: JsonPropertyName("lineItems"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<AdyenLineItemWire>? LineItems);

/// <summary>Wire shape for one Adyen line item (<c>lineItems[]</c> on payment-links).</summary>
/// <remarks>
/// Adyen takes the <i>tax-inclusive</i> unit amount. Field names match Adyen's Checkout API.
/// </remarks>
internal sealed record AdyenLineItemWire(
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("quantity")] int Quantity,
    [property: JsonPropertyName("amountIncludingTax")] long AmountIncludingTax);

/// <summary>Wire shape for expiring a payment link.</summary>
internal sealed record AdyenExpireLinkWire(
    [property: JsonPropertyName("status")] string Status);

/// <summary>Wire shape for <c>POST /payments/{pspReference}/refunds</c>.</summary>
/// <remarks>
/// <c>merchantAccount</c> travels in the body. <c>reference</c> is <b>optional</b> and is
/// left off the wire when not set.
/// </remarks>
internal sealed record AdyenCreateRefundWire(
    [property: JsonPropertyName("amount")] AdyenAmountWire Amount,
    [property: JsonPropertyName("merchantAccount")] string MerchantAccount,
    [property: JsonPropertyName("reference"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reference);

/// <summary>Wire shape for Adyen's standard error envelope (4xx responses).</summary>
internal sealed record AdyenErrorWire(
    [property: JsonPropertyName("errorCode")] string? ErrorCode);
