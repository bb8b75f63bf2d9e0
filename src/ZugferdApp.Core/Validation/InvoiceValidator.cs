/*
 * Collects every finding for an invoice as an error or a warning, each with a field and, where
 * given, a rule id, and never stops at the first one. The basic checks cover the buyer, lines,
 * line fields, the seller's tax identifier, VAT numbers for zero-rated lines and the number
 * through the caller's uniqueness callback. A missing IBAN always warns. Electronic delivery adds
 * errors for streets, the buyer VAT number, the IBAN and its checksum, and the BIC format. Line
 * treatments go through InvoiceCalculator.EffectiveTreatment, so the small-business flag acts here
 * as it does in the totals.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using ZugferdApp.Core.Calculation;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Vat;

namespace ZugferdApp.Core.Validation;

/// <summary>
/// Checks an invoice against the EN 16931 rules the app can break, before anything is numbered or written.
/// <c>isInvoiceNumberUnique</c> answers whether the invoice's number is still free;
/// <c>requireElectronicDelivery</c> adds the checks an electronic (ZUGFeRD) invoice needs.
/// </summary>
public static partial class InvoiceValidator
{
    public static ValidationResult Validate(
        Invoice invoice,
        Func<string, bool>? isInvoiceNumberUnique = null,
        bool requireElectronicDelivery = false)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        var messages = new List<ValidationMessage>();

        // This checks the snapshot name, so a chosen customer whose name is blank also fails.
        if (string.IsNullOrWhiteSpace(invoice.Buyer.Name))
        {
            Error(messages, "Buyer", "No customer selected.", "BR-07");
        }
        if (invoice.Lines.Count == 0)
        {
            Error(messages, "Lines", "The invoice has no lines.", "BR-16");
        }

        // Each line fault gets its own message, prefixed with the line position. With no lines
        // this loop is skipped and only BR-16 reports.
        foreach (var line in invoice.Lines)
        {
            var prefix = $"Line {line.Position}: ";
            if (string.IsNullOrWhiteSpace(line.Name))
            {
                Error(messages, "Lines", prefix + "Enter a name.", "BR-25");
            }
            if (string.IsNullOrWhiteSpace(line.UnitCode))
            {
                Error(messages, "Lines", prefix + "Choose a unit.", "BR-23");
            }
            if (line.UnitPrice < 0m)
            {
                Error(messages, "Lines", prefix + "The unit price cannot be negative.", "BR-27");
            }
            // The effective treatment is used, so under the small-business flag the line's own
            // treatment does not decide whether a reason is required.
            if (VatRules.For(InvoiceCalculator.EffectiveTreatment(line, invoice.SmallBusinessRule)).RequiresExemptionReasonText
                && string.IsNullOrWhiteSpace(line.ExemptionReason))
            {
                Error(messages, "Lines", prefix + "Enter the reason for the VAT exemption.", "BR-E-10");
            }
        }

        // Either identifier is enough; when both are blank there is one error.
        if (string.IsNullOrWhiteSpace(invoice.Seller.VatNumber) && string.IsNullOrWhiteSpace(invoice.Seller.TaxNumber))
        {
            Error(messages, "Seller.VatNumber", "Enter your VAT number or tax number in Company setup.", "BR-CO-26");
        }

        // Reverse charge (BR-AE-02) and intra-community supply (BR-IC-02) name both VAT numbers.
        var zeroRated = invoice.Lines
            .Select(line => VatRules.For(InvoiceCalculator.EffectiveTreatment(line, invoice.SmallBusinessRule)))
            .FirstOrDefault(rule => rule.RequiresSellerVatNumber || rule.RequiresBuyerVatNumber);
        // Only the first line whose rule needs a VAT number picks the rule id. Each missing number
        // is reported once, not once per line.
        if (zeroRated is not null)
        {
            // Any category other than AE is reported under the intra-community id.
            var ruleId = zeroRated.Category == VatCategoryCode.AE ? "BR-AE-02" : "BR-IC-02";
            if (string.IsNullOrWhiteSpace(invoice.Seller.VatNumber))
            {
                Error(messages, "Seller.VatNumber", "Reverse charge and intra-community supplies need your VAT number.", ruleId);
            }
            if (string.IsNullOrWhiteSpace(invoice.Buyer.VatNumber))
            {
                Error(messages, "Buyer.VatNumber", "Reverse charge and intra-community supplies need the customer's VAT number.", ruleId);
            }
        }

        // The callback gets the trimmed number and must return true when it is free. With no
        // callback or no number the check is skipped.
        if (!string.IsNullOrWhiteSpace(invoice.InvoiceNumber)
            && isInvoiceNumberUnique is not null
            && !isInvoiceNumberUnique(invoice.InvoiceNumber.Trim()))
        {
            Error(messages, nameof(Invoice.InvoiceNumber), $"Invoice number {invoice.InvoiceNumber.Trim()} is already in use.", "BR-02");
        }

        // A warning leaves IsValid true. Electronic delivery turns the same gap into an error
        // below.
        if (string.IsNullOrWhiteSpace(invoice.Iban))
        {
            Warning(messages, nameof(Invoice.Iban), "Without an IBAN the invoice shows no payment details.", "CII-BANK-DETAILS");
        }
        // No rule id is given, so Rule stays null for this message.
        if (string.IsNullOrWhiteSpace(invoice.BuyerReference))
        {
            Warning(messages, nameof(Invoice.BuyerReference),
                "The buyer reference is empty. Enter it when the customer supplied a routing or contact reference.");
        }

        // Everything in this block is an error and so makes IsValid false.
        if (requireElectronicDelivery)
        {
            if (string.IsNullOrWhiteSpace(invoice.Seller.Street))
            {
                Error(messages, "Seller.Street", "Enter your street in Company setup.", "CII-SELLER-STREET");
            }
            if (string.IsNullOrWhiteSpace(invoice.Buyer.Street))
            {
                Error(messages, "Buyer.Street", "Enter the customer's street.", "CII-BUYER-STREET");
            }
            // This applies to every electronic invoice, with or without zero-rated lines.
            if (string.IsNullOrWhiteSpace(invoice.Buyer.VatNumber))
            {
                Error(messages, "Buyer.VatNumber", "Enter the customer's VAT number.", "CII-BUYER-VAT-ID");
            }
            if (string.IsNullOrWhiteSpace(invoice.Iban))
            {
                Error(messages, nameof(Invoice.Iban), "Enter your IBAN in Company setup.", "CII-IBAN-MISSING");
            }
            else if (!IsIban(invoice.Iban))
            {
                Error(messages, nameof(Invoice.Iban), "The IBAN is not valid.", "CII-IBAN-FORMAT");
            }
            // An empty BIC passes. Otherwise spaces are removed and letters upper-cased before
            // matching 8 or 11 characters, so "abcd de ff 500" becomes ABCDDEFF500.
            if (!string.IsNullOrWhiteSpace(invoice.Bic) && !BicPattern().IsMatch(invoice.Bic.Replace(" ", string.Empty).ToUpperInvariant()))
            {
                Error(messages, nameof(Invoice.Bic), "The BIC is not valid.", "CII-BIC-FORMAT");
            }
        }

        return new ValidationResult(messages);
    }

    /// <summary>Country code, check digits and account, with the ISO 7064 mod-97 check.</summary>
    private static bool IsIban(string value)
    {
        // Removing spaces and upper-casing lets grouped or lower-case input pass.
        var iban = value.Replace(" ", string.Empty).ToUpperInvariant();
        // The shape check comes first: two letters, two check digits, then 11 to 30 letters or
        // digits, 15 to 34 characters in all. No per-country length is checked.
        if (!IbanPattern().IsMatch(iban))
        {
            return false;
        }
        // The first four characters move to the end and each letter becomes two digits, A = 10 to
        // Z = 35, so a leading "GB82" turns into the tail "161182".
        var digits = string.Concat((iban[4..] + iban[..4]).Select(c => char.IsLetter(c) ? (c - 'A' + 10).ToString() : c.ToString()));
        // BigInteger holds the result, which can run to 66 digits. Under ISO 7064 mod 97-10 a
        // valid IBAN leaves remainder 1.
        return BigInteger.Parse(digits) % 97 == 1;
    }

    [GeneratedRegex("^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$")]
    private static partial Regex IbanPattern();

    [GeneratedRegex("^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$")]
    private static partial Regex BicPattern();

    private static void Error(List<ValidationMessage> messages, string field, string text, string? rule = null) =>
        messages.Add(new ValidationMessage(ValidationSeverity.Error, field, text, rule));

    private static void Warning(List<ValidationMessage> messages, string field, string text, string? rule = null) =>
        messages.Add(new ValidationMessage(ValidationSeverity.Warning, field, text, rule));
}
