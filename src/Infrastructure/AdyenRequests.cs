using System.Globalization;
using System.Linq;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Adyen.Domain;
using Renrelia.Hostpanel.Plugins.Adyen.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Adyen.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Adyen.Infrastructure;

/// <summary>
/// The one place this plugin builds the body of a request to Adyen.
/// </summary>
internal static class AdyenRequests
{
    /// <summary>Adyen caps a link's description, and a longer one is a hard validation error.</summary>
    private const int MaxDescriptionLength = 280;

    /// <summary>The longest shopper email that is sent.</summary>
    private const int MaxEmailLength = 254;

    /// <remarks>
    /// The expiry is sent as given; there is no client-side clamp here.
    /// </remarks>
    private const string ExpiryFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Builds the create-payment-link body. The description never carries a credential — it is what the
    /// shopper reads on the hosted page. Optional fields with nothing to say are left <see langword="null"/>.
    /// </summary>
    public static AdyenCreateLinkWire CreatePaymentLink(
        PaymentInstruction instruction, string reference, AdyenCurrency currency,
        AdyenLinkOptions options, string merchantAccount) =>
        new(
            Amount: AdyenAmountWire.Of(currency.Alpha, instruction.AmountMinor),
            MerchantAccount: merchantAccount,
            Reference: reference,
            ReturnUrl: instruction.ReturnUrl,
            Description: Description(instruction),
            ShopperLocale: AdyenLocales.Resolve(instruction.Language),
            ShopperEmail: ShopperEmail(instruction.PayerEmail),
            ExpiresAt: options.ExpiresAt?.ToString(ExpiryFormat, CultureInfo.InvariantCulture),
            AllowedPaymentMethods: options.AllowedPaymentMethods.Count > 0 ? options.AllowedPaymentMethods : null,
            BlockedPaymentMethods: options.BlockedPaymentMethods.Count > 0 ? options.BlockedPaymentMethods : null,
            ShopperName: ShopperName(instruction.PayerName),
            CountryCode: AdyenCountries.Normalize(instruction.BillingCountry),
            LineItems: LineItems(instruction.Lines, instruction.AmountMinor));

    /// <summary>Builds the body that expires a payment link: its status set to <c>expired</c>.</summary>
    public static AdyenExpireLinkWire ExpirePaymentLink() => new(AdyenWire.ExpiredWord);

    /// <summary>
    /// The host's refund id is sent as Adyen's reference for the refund.
    /// </summary>
    public static AdyenCreateRefundWire Refund(
        AdyenCurrency currency, long amountMinor, string merchantAccount, string hostRefundId) =>
        new(
            Amount: AdyenAmountWire.Of(currency.Alpha, amountMinor),
            MerchantAccount: merchantAccount,
            Reference: hostRefundId);

    /// <summary>
    /// The <paramref name="value"/> as Adyen has to be sent it: trimmed, and <see langword="null"/> when
    /// blank, too long, without an <c>@</c> or containing whitespace.
    /// </summary>
    internal static string? ShopperEmail(string? value)
    {
        var email = value?.Trim();

        return email is { Length: > 0 and <= MaxEmailLength } && email.Contains('@') && !email.Any(char.IsWhiteSpace)
            ? email
            : null;
    }

    private static string? Description(PaymentInstruction instruction)
    {
        // A blank description falls back to the order number; the result is then cut to 280
        // characters.
        var description = string.IsNullOrWhiteSpace(instruction.Description)
            ? instruction.OrderNumber
            : instruction.Description;

        return AdyenText.Truncate(description, MaxDescriptionLength);
    }

    /// <summary>
    /// The buyer's name as Adyen's structured shopper name wire shape, or <see langword="null"/> when
    /// <paramref name="fullName"/> resolves to no name. Delegates to
    /// <see cref="AdyenShopperName.From"/> for the resolution rule — this method only builds the wire shape.
    /// </summary>
    private static AdyenShopperNameWire? ShopperName(string? fullName)
    {
        var name = AdyenShopperName.From(fullName);
        return name is null ? null : new AdyenShopperNameWire(name.FirstName, name.LastName);
    }

    private static AdyenLineItemWire[]? LineItems(IReadOnlyList<PaymentInvoiceLine>? lines, long amountMinor)
    {
        // The invoice total is passed along with the lines. A null result leaves line items out of
        // the body entirely.
        var resolved = AdyenLineItems.From(lines, amountMinor);
        return resolved is null
            ? null
            : [.. resolved.Select(line => new AdyenLineItemWire(
                line.Description, line.Quantity, line.UnitAmountMinor))];
    }
}
