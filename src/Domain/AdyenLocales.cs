using System;
using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Adyen.Domain;

/// <summary>The deliberately small mapping from HostPanel language codes to platform locales.</summary>
internal static class AdyenLocales
{
    /// <summary>
    /// Keys match case-insensitively, so "DE" resolves like "de". A regional code such as "de-AT"
    /// is compared whole and is not listed, so Resolve returns null for it.
    /// </summary>
    private static readonly Dictionary<string, string> ByLanguage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cs"] = "cs-CZ",
        ["da"] = "da-DK",
        ["de"] = "de-DE",
        ["en"] = "en-US",
        ["es"] = "es-ES",
        ["fi"] = "fi-FI",
        ["fr"] = "fr-FR",
        ["it"] = "it-IT",

        // 'nb' is used on some Norwegian installations and 'no' on others, so both are accepted rather
        // than guessing which one a given installation uses.
        ["nb"] = "no-NO",
        ["nl"] = "nl-NL",
        ["no"] = "no-NO",
        ["pl"] = "pl-PL",
        ["pt"] = "pt-PT",
        ["sv"] = "sv-SE",
    };

    /// <summary>The Adyen locale for one of the supported HostPanel languages, or null when the language
    /// is not supported.</summary>
    public static string? Resolve(string? language)
        => language is not null && ByLanguage.TryGetValue(language, out string? locale) ? locale : null;
}
