namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>The currencies this plugin knows, with their ISO 4217 numeric codes.</summary>
internal static class AdyenCurrencies
{
    /// <summary>The supported currencies with their numeric codes.</summary>
    private static readonly AdyenCurrency[] Supported =
    [
        new("AUD", "036"), new("BGN", "975"), new("BRL", "986"), new("CAD", "124"),
        new("CHF", "756"), new("CNY", "156"), new("CZK", "203"), new("DKK", "208"),
        new("EUR", "978"), new("GBP", "826"), new("HKD", "344"), new("HUF", "348"),
        new("ILS", "376"), new("JPY", "392"), new("MXN", "484"), new("NOK", "578"),
        new("NZD", "554"), new("PLN", "985"), new("RON", "946"), new("SEK", "752"),
        new("SGD", "702"), new("THB", "764"), new("USD", "840"), new("ZAR", "710"),
    ];

    /// <summary>The code of a listed currency, the three letter alpha code compared ignoring case.</summary>
    public static AdyenCurrency? FromAlpha(string alpha)
        => Supported.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A currency known to this plugin: its ISO 4217 code and its fixed numeric one.</summary>
/// <param name="Alpha">The three letter alpha code.</param>
/// <param name="Numeric">The ISO 4217 numeric code.</param>
internal sealed record AdyenCurrency(string Alpha, string Numeric);
