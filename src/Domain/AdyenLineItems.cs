using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>
/// One Pay Link line item: the Adyen projection of a HostPanel invoice line.
/// </summary>
/// <param name="Description">The line text, at most 10000 characters.</param>
/// <param name="Quantity">A whole number between 1 and 2147483647.</param>
/// <param name="UnitAmountMinor">The line amount per unit in minor units, above 0.</param>
internal sealed record AdyenLineItem(string Description, int Quantity, long UnitAmountMinor);

/// <summary>
/// Turns HostPanel's real invoice lines into <see cref="AdyenLineItem"/>s.
/// </summary>
internal static class AdyenLineItems
{
    /// <summary>The longest line description sent.</summary>
    private const int MaxDescriptionLength = 10000;

    /// <summary>
    /// The invoice's own lines, or null when they do not form a consistent set.
    /// </summary>
    /// <remarks>
    /// Every line must describe itself, name a whole number of units that fits an integer, and
    /// carry a positive price; and the lines must add up to the amount being charged. A set that
    /// does not reconcile is refused rather than rounded into something else.
    /// </remarks>
    public static IReadOnlyList<AdyenLineItem>? From(
        IReadOnlyList<PaymentInvoiceLine> lines,
        long amountMinor)
    {
        // Quantity is a decimal, so 1.5 is refused by the truncate check, and the int bound makes
        // the cast below exact. The sum is taken in decimal: 3 × 499 + 1 × 1003 = 2500 must equal
        // an amountMinor of 2500. An empty list is refused.
        if (lines is not { Count: > 0 } || lines.Any(line =>
            string.IsNullOrWhiteSpace(line.Description) || line.UnitAmountMinor <= 0
            || line.Quantity < 1 || line.Quantity > int.MaxValue
            || line.Quantity != decimal.Truncate(line.Quantity))
            || lines.Sum(line => line.Quantity * line.UnitAmountMinor) != amountMinor)
        {
            return null;
        }

        // Only the description is shortened, so the items still add up to amountMinor.
        return lines
            .Select(line => new AdyenLineItem(
                AdyenText.Truncate(line.Description.Trim(), MaxDescriptionLength),
                (int)line.Quantity,
                line.UnitAmountMinor))
            .ToArray();
    }
}
