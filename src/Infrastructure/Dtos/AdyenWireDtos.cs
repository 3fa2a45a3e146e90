using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Dtos;

/// <summary>
/// Wire DTOs mapping Adyen's camelCase JSON payloads. All
/// property names are explicit via <see cref="JsonPropertyNameAttribute"/>
/// so the serializer doesn't depend on global naming policies.
/// Every wire DTO has a <c>ToDomain()</c> method that converts to the
/// strongly-typed domain shape.
/// </summary>

// ---- payment link wire shape -------------------------------------------

/// <summary>Response wire shape for a payment link.</summary>
/// <param name="Id">Adyen payment link id.</param>
/// <param name="Status">Lifecycle status.</param>
/// <param name="Url">Hosted checkout URL.</param>
/// <param name="Reference">Caller-supplied reference.</param>
/// <param name="Amount">Amount block.</param>
/// <param name="UpdatedAt">ISO-8601 timestamp the link was last updated.</param>
internal sealed record AdyenPaymentLinkWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("reference")] string? Reference = null,
    [property: JsonPropertyName("amount")] AdyenAmountWire? Amount = null,
    [property: JsonPropertyName("updatedAt")] string? UpdatedAt = null)
{
    /// <summary>Convert to the domain model. Empty currency / amount tolerated.</summary>
    /// <returns>The domain-level payment link.</returns>
    public AdyenPaymentLink ToDomain() => new(
        Id: this.Id,
        Status: this.Status,
        Url: this.Url,
        Reference: this.Reference,
        CurrencyCode: this.Amount?.Currency,
        AmountMinor: this.Amount?.ToMinor(),
        UpdatedAt: this.ReadUpdatedAt());

    /// <summary>
    /// TryParse returns false for a null, empty or malformed value, so a missing or unreadable
    /// timestamp becomes null instead of throwing. With DateTimeStyles.None, a timestamp without an
    /// offset takes the machine's local offset.
    /// </summary>
    private DateTimeOffset? ReadUpdatedAt() =>
        DateTimeOffset.TryParse(this.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts)
            ? ts
            : null;
}

// ---- Notification webhook wire shape -----------------------------------

/// <summary>Top-level notification envelope: <c>{live, notificationItems[]}</c>.</summary>
/// <param name="Live">Adyen's live flag: <c>"true"</c> or <c>"false"</c>.</param>
/// <param name="NotificationItems">List of per-event items.</param>
internal sealed record AdyenNotificationEnvelopeWire(
    [property: JsonPropertyName("live")] JsonElement? Live,
    [property: JsonPropertyName("notificationItems")] IReadOnlyList<AdyenNotificationItemWire>? NotificationItems)
{

    /// <summary>Flatten the envelope's items into domain notifications.</summary>
    /// <returns>Per-item domain notifications, or null when none present.</returns>
    public IReadOnlyList<AdyenNotification>? ToDomain()
    {
        // A missing notificationItems array yields null. An empty array goes through and yields an
        // empty list, so callers can tell the two cases apart.
        if (this.NotificationItems is null)
        {
            return null;
        }

        // The live flag is read once from the envelope and stamped on every item. Items carry no
        // live flag of their own.
        var live = AdyenJsonFlags.Read(this.Live);
        var results = new List<AdyenNotification>(this.NotificationItems.Count);
        foreach (var item in this.NotificationItems)
        {
            // The deserializer can leave both the array element and its NotificationRequestItem
            // null, even though the record declares that property non-nullable, so both are
            // null-checked.
            var req = item?.NotificationRequestItem;
            if (req is null)
            {
                // One unusable item rejects the whole batch with the same null as an absent array.
                // Callers never receive a partial list, so the remaining items are not processed
                // either.
                return null;
            }

            // Success and the amount text are taken per item, while live comes from the shared
            // envelope value.
            results.Add(req.ToDomain(live));
        }

        // The list keeps the wire order of notificationItems, one domain notification per item.
        return results;
    }
}

/// <summary>One entry in the notification items array.</summary>
/// <param name="NotificationRequestItem">Event payload.</param>
internal sealed record AdyenNotificationItemWire(
    [property: JsonPropertyName("NotificationRequestItem")] AdyenNotificationRequestItemWire NotificationRequestItem);

/// <summary>
/// The single event inside <see cref="AdyenNotificationItemWire"/>.
/// Names its fields with Adyen's camelCase wire convention.
/// </summary>
/// <param name="AdditionalData">Additional-data block (holds hmacSignature).</param>
/// <param name="Amount">Amount block.</param>
/// <param name="EventCode">Event code, e.g. "AUTHORISATION" / "REFUND".</param>
/// <param name="MerchantAccountCode">Sender merchant account code.</param>
/// <param name="MerchantReference">Caller-supplied merchant reference.</param>
/// <param name="OriginalReference">Original PSP reference.</param>
/// <param name="PspReference">PSP reference.</param>
/// <param name="Success">Adyen's "true"/"false" success flag.</param>
internal sealed record AdyenNotificationRequestItemWire(
    [property: JsonPropertyName("additionalData")] AdyenNotificationAdditionalDataWire? AdditionalData,
    [property: JsonPropertyName("amount")] AdyenAmountWire? Amount,
    [property: JsonPropertyName("eventCode")] string? EventCode,
    [property: JsonPropertyName("merchantAccountCode")] string? MerchantAccountCode,
    [property: JsonPropertyName("merchantReference")] string? MerchantReference,
    [property: JsonPropertyName("originalReference")] string? OriginalReference,
    [property: JsonPropertyName("pspReference")] string? PspReference,
    [property: JsonPropertyName("success")] JsonElement? Success)
{
    /// <summary>Convert to the domain model.</summary>
    /// <param name="live">Live-mode flag from the envelope, or null.</param>
    /// <returns>The domain-level notification.</returns>
    public AdyenNotification ToDomain(bool? live) => new(
        Live: live,
        PspReference: this.PspReference,
        OriginalReference: this.OriginalReference,
        MerchantAccountCode: this.MerchantAccountCode,
        MerchantReference: this.MerchantReference,
        AmountValue: this.Amount?.ValueText(),
        AmountCurrency: this.Amount?.Currency,
        EventCode: this.EventCode,
        Success: AdyenJsonFlags.Read(this.Success),
        Signature: this.AdditionalData?.HmacSignature);
}

/// <summary>Holds the HMAC signature the verifier compares against.</summary>
/// <param name="HmacSignature">Base64-encoded HMAC-SHA256.</param>
internal sealed record AdyenNotificationAdditionalDataWire(
    [property: JsonPropertyName("hmacSignature")] string? HmacSignature);

// ---- refund wire shape -------------------------------------------------

/// <summary>Refund confirmation shape.</summary>
/// <param name="PspReference">PSP reference for THIS refund.</param>
/// <param name="PaymentPspReference">Original payment's PSP reference.</param>
/// <param name="Status">Status in Adyen's refund response.</param>
internal sealed record AdyenRefundWire(
    [property: JsonPropertyName("pspReference")] string? PspReference,
    [property: JsonPropertyName("paymentPspReference")] string? PaymentPspReference,
    [property: JsonPropertyName("status")] string? Status)
{
    /// <summary>Convert to the domain model.</summary>
    /// <returns>The domain-level refund.</returns>
    public AdyenRefund ToDomain() => new(
        Id: this.PspReference,
        PaymentId: this.PaymentPspReference,
        Status: this.Status);
}
