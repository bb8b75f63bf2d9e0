/*
 * Checks the issuing company's settings and gathers every finding as an error or a warning in one
 * list, which is wrapped in a ValidationResult at the end. Checks run in a fixed order and none of
 * them stops the others, so one call can report several problems, even for the same field.
 * Country, VAT and numbering rules come first, then the softer warnings about street, VAT number,
 * IBAN and logo.
 */
namespace ZugferdApp.Core.Validation;

/// <summary>
/// Validates a <see cref="Domain.Company"/>'s own details — the issuing business's address,
/// VAT/tax identifiers, VAT rates and invoice-numbering settings. Where a check corresponds
/// to an EN 16931 rule, its identifier is passed along with the message.
/// </summary>
public static class CompanyValidator
{
    public static ValidationResult Validate(Domain.Company company)
    {
        ArgumentNullException.ThrowIfNull(company);

        var messages = new List<ValidationMessage>();

        if (string.IsNullOrWhiteSpace(company.Name))
        {
            Error(messages, nameof(company.Name), "Enter your company name.");
        }

        // Either part missing gives one error, always filed under City.
        if (string.IsNullOrWhiteSpace(company.PostalCode) || string.IsNullOrWhiteSpace(company.City))
        {
            Error(messages, nameof(company.City), "Enter your postcode and city.", rule: "BR-10");
        }

        // Length is measured after trimming, so " DE " passes; the letters themselves are not
        // checked against any code list.
        if (string.IsNullOrWhiteSpace(company.Country) || company.Country.Trim().Length != 2)
        {
            Error(messages, nameof(company.Country), "Your country must be a two-letter ISO code, for example DE.", rule: "BR-09");
        }

        // Either identifier is enough; the error is filed under VatNumber even when only the tax
        // number would be missing.
        if (string.IsNullOrWhiteSpace(company.VatNumber) && string.IsNullOrWhiteSpace(company.TaxNumber))
        {
            Error(messages, nameof(company.VatNumber), "Enter a VAT number (USt-IdNr.) or a tax number (Steuernummer).", rule: "BR-CO-26");
        }

        // Zero is rejected and 100 is accepted: a rate of 0 fails, while 19 or 100 pass.
        if (company.StandardVatRate is <= 0m or > 100m)
        {
            Error(messages, nameof(company.StandardVatRate), "The standard VAT rate must be between 0 and 100 percent.");
        }

        if (company.ReducedVatRates.Any(rate => rate is <= 0m or > 100m))
        {
            Error(messages, nameof(company.ReducedVatRates), "Every reduced VAT rate must be between 0 and 100 percent.");
        }

        // The comparison is against whatever the standard rate is, even an invalid one; with a
        // standard rate of 19, a reduced 19 is an error and a reduced 7 is not.
        if (company.ReducedVatRates.Any(reduced => reduced >= company.StandardVatRate))
        {
            Error(messages, nameof(company.ReducedVatRates), "A reduced rate cannot be as high as the standard rate.");
        }

        // Duplicates shrink the distinct count, so for example [7, 7] gives 1 against a count of
        // 2.
        if (company.ReducedVatRates.Distinct().Count() != company.ReducedVatRates.Count)
        {
            Error(messages, nameof(company.ReducedVatRates), "The same reduced rate is listed twice.");
        }

        // The seller's standard rate is compared with its own country's reference rate.
        // A mismatch is only a warning.
        if (Vat.VatRateTable.IsKnown(company.Country))
        {
            var reference = Vat.VatRateTable.For(company.Country);
            // This is exact decimal equality, so 19.0 matches 19, but 19.5 against 19 warns.
            if (company.StandardVatRate != reference.Standard)
            {
                // The 0.## format drops trailing zeros, so 19.50 prints as 19.5.
                Warning(messages, nameof(company.StandardVatRate), $"{company.Country.Trim().ToUpperInvariant()}'s standard VAT rate is {reference.Standard:0.##}%, but this is set to {company.StandardVatRate:0.##}%.");
            }
        }

        if (company.NextInvoiceNumber < 1)
        {
            Error(messages, nameof(company.NextInvoiceNumber), "The next invoice number must be at least 1.");
        }

        if (company.NumberPadding is < 0 or > 12)
        {
            Error(messages, nameof(company.NumberPadding), "The number padding must be between 0 and 12.");
        }

        if (string.IsNullOrWhiteSpace(company.Street))
        {
            Warning(messages, nameof(company.Street), "Most invoices are expected to show a street address.");
        }

        if (string.IsNullOrWhiteSpace(company.VatNumber) && !company.SmallBusinessRule)
        {
            Warning(messages, nameof(company.VatNumber), "Without a VAT number you cannot issue reverse charge or intra-community invoices.");
        }

        if (string.IsNullOrWhiteSpace(company.Iban))
        {
            Warning(messages, nameof(company.Iban), "Without an IBAN the invoice shows no payment details.");
        }

        // The file system is checked at validation time, so a logo deleted later is not caught
        // here.
        if (!string.IsNullOrWhiteSpace(company.LogoPath) && !File.Exists(company.LogoPath))
        {
            Warning(messages, nameof(company.LogoPath), "The logo file is missing, so invoices will be generated without it.");
        }

        return new ValidationResult(messages);
    }

    /// <summary>
    /// Both helpers append in call order, so the list follows the order of the checks above.
    /// </summary>
    private static void Error(List<ValidationMessage> messages, string field, string text, string? rule = null) =>
        messages.Add(new ValidationMessage(ValidationSeverity.Error, field, text, rule));

    private static void Warning(List<ValidationMessage> messages, string field, string text, string? rule = null) =>
        messages.Add(new ValidationMessage(ValidationSeverity.Warning, field, text, rule));
}
