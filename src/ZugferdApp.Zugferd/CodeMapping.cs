using ZugferdApp.Core.Vat;

namespace ZugferdApp.Zugferd;

/// <summary>Maps the app's domain codes onto the enums the e-invoicing library uses.</summary>
internal static class CodeMapping
{
    /// <summary>ISO 4217 currency code.</summary>
    public static s2industries.ZUGFeRD.CurrencyCodes Currency(string code)
    {
        // A blank currency is an error, never a silent default.
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvoiceMappingException("The invoice has no currency.");
        }
        // Trimmed and upper-cased because this TryParse overload is case-sensitive, e.g. " eur"
        // matches CurrencyCodes.EUR.
        var normalised = code.Trim().ToUpperInvariant();
        return Enum.TryParse<s2industries.ZUGFeRD.CurrencyCodes>(normalised, out var parsed)
            ? parsed
            : throw new InvoiceMappingException(
                $"'{code.Trim()}' is not a currency the e-invoicing library supports.");
    }

    /// <summary>UNECE Recommendation 20 quantity unit code.</summary>
    /// <remarks>
    /// Some of the library's constants carry a leading underscore, so that form is tried when
    /// the plain code is not found.
    /// </remarks>
    public static s2industries.ZUGFeRD.QuantityCodes Unit(string code)
    {
        // Every line must carry a unit, and a blank one stops the whole mapping.
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvoiceMappingException("An invoice line has no unit code.");
        }
        var normalised = code.Trim().ToUpperInvariant();
        if (Enum.TryParse<s2industries.ZUGFeRD.QuantityCodes>(normalised, out var parsed))
        {
            return parsed;
        }
        // Enum member names cannot begin with a digit, so such codes can only match under a "_"
        // prefix. The error reports the normalised code, not the raw input.
        return Enum.TryParse<s2industries.ZUGFeRD.QuantityCodes>("_" + normalised, out parsed)
            ? parsed
            : throw new InvoiceMappingException(
                $"'{normalised}' is not a unit code the e-invoicing library supports.");
    }

    /// <summary>ISO 3166-1 alpha-2 country code.</summary>
    public static s2industries.ZUGFeRD.CountryCodes Country(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvoiceMappingException("A party has no country code.");
        }
        var normalised = code.Trim().ToUpperInvariant();
        return Enum.TryParse<s2industries.ZUGFeRD.CountryCodes>(normalised, out var parsed)
            ? parsed
            : throw new InvoiceMappingException($"'{code.Trim()}' is not a known ISO country code.");
    }

    /// <summary>
    /// The tax category code for a VAT category.
    /// </summary>
    public static s2industries.ZUGFeRD.TaxCategoryCodes Category(VatCategoryCode category) => category switch
    {
        VatCategoryCode.S => s2industries.ZUGFeRD.TaxCategoryCodes.S,
        VatCategoryCode.Z => s2industries.ZUGFeRD.TaxCategoryCodes.Z,
        VatCategoryCode.E => s2industries.ZUGFeRD.TaxCategoryCodes.E,
        VatCategoryCode.AE => s2industries.ZUGFeRD.TaxCategoryCodes.AE,
        VatCategoryCode.K => s2industries.ZUGFeRD.TaxCategoryCodes.K,
        _ => throw new InvoiceMappingException($"No tax category code is mapped for '{category}'."),
    };

    /// <summary>
    /// The VATEX exemption reason code that corresponds to a code string, or null when none is given.
    /// </summary>
    public static s2industries.ZUGFeRD.TaxExemptionReasonCodes? ExemptionReason(string? vatexCode)
    {
        // A blank code means no exemption code at all, so it returns null instead of throwing.
        if (string.IsNullOrWhiteSpace(vatexCode))
        {
            return null;
        }
        // Enum names cannot contain '-', so hyphens become underscores and case is ignored, e.g.
        // "vatex-eu-ic" is looked up as "vatex_eu_ic".
        var identifier = vatexCode.Trim().Replace('-', '_');
        return Enum.TryParse<s2industries.ZUGFeRD.TaxExemptionReasonCodes>(
            identifier, ignoreCase: true, out var parsed)
            ? parsed
            : throw new InvoiceMappingException(
                $"'{vatexCode}' is not a known VAT exemption reason code.");
    }
}
