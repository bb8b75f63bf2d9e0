/*
 * Looks up the legal note for a VAT rule's note key in German, English or French. The language is
 * normalised and falls back to German. An unknown key gives null. Each text goes through
 * string.Format, so only the exempt texts, which hold a {0} slot, show the exemption reason, or
 * "-" when none is given.
 */
namespace ZugferdApp.Core.Vat;

/// <summary>The note an invoice must carry for a VAT treatment (see <see cref="VatRule.LegalNoteKey"/>).</summary>
public static class LegalNotes
{
    public static IReadOnlyList<string> SupportedLanguages { get; } = ["de", "en", "fr"];

    /// <summary>
    /// Any literal brace added to a text must be doubled, because every text is passed to
    /// string.Format.
    /// </summary>
    private static readonly IReadOnlyDictionary<(string Key, string Language), string> Texts = new Dictionary<(string, string), string>
    {
        [("reverse_charge", "de")] = "Steuerschuldnerschaft des Leistungsempfängers (§ 13b UStG).",
        [("reverse_charge", "en")] = "Reverse charge: the recipient is liable for the VAT.",
        [("reverse_charge", "fr")] = "Autoliquidation : la TVA est due par le preneur.",
        [("intra_community_supply", "de")] = "Steuerfreie innergemeinschaftliche Lieferung (§ 4 Nr. 1b UStG).",
        [("intra_community_supply", "en")] = "VAT-exempt intra-community supply.",
        [("intra_community_supply", "fr")] = "Livraison intracommunautaire exonérée de TVA.",
        [("exempt", "de")] = "Steuerfrei: {0}",
        [("exempt", "en")] = "VAT exempt: {0}",
        [("exempt", "fr")] = "Exonération de TVA : {0}",
        [("small_business", "de")] = "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.",
        [("small_business", "en")] = "No VAT is charged under the small business rule (§ 19 UStG).",
        [("small_business", "fr")] = "TVA non applicable (régime des petites entreprises, § 19 UStG).",
    };

    /// <summary>The note for a key in a language (German when the language is not supported); null for a null key.</summary>
    public static string? Text(string? key, string? language, string? exemptionReason = null)
    {
        if (key is null)
        {
            return null;
        }
        // " EN " becomes "en". Null becomes German, as does an unsupported code such as "it".
        var lang = (language ?? "de").Trim().ToLowerInvariant();
        if (!SupportedLanguages.Contains(lang))
        {
            lang = "de";
        }
        // A key with no entry returns null; there is no fallback to another language for it.
        return Texts.TryGetValue((key, lang), out var text)
            ? string.Format(text, string.IsNullOrWhiteSpace(exemptionReason) ? "-" : exemptionReason.Trim())
            : null;
    }
}
