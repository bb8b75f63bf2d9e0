/*
 * Assembles an InvoiceTheme for PDF rendering from the invoice's logo, footer and language and
 * from the company's QR-code and template flags. The language picks both the formatting culture
 * and a label dictionary. An invoice whose lines are all negative swaps its title label for the
 * credit-note one. When the company template is disabled, the colours and decorative options are
 * then overwritten with a plain black-and-grey layout.
 */
using UblToZugferd.Pdf;
using ZugferdApp.Core.Domain;

namespace ZugferdApp.App.Services;

/// <summary>Builds invoice appearance settings without making PDF generation depend on the desktop UI.</summary>
public static class InvoiceThemeFactory
{
    public static InvoiceTheme For(Company company, Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(invoice);

        var theme = new InvoiceTheme
        {
            LogoPath = invoice.LogoPath,
            FooterText = string.IsNullOrWhiteSpace(invoice.FooterText) ? null : invoice.FooterText.Trim(),
            Culture = CultureFor(invoice.Language),
            Labels = Labels(invoice.Language, IsCreditNote(invoice)),
            ShowPaymentQrCode = company.PrintPaymentQrCode
        };

        // Applied after the initializer so that the plain values replace whatever the theme would
        // otherwise carry.
        if (!company.InvoiceTemplateEnabled)
            ApplyPlainLayout(theme);

        return theme;
    }

    private static void ApplyPlainLayout(InvoiceTheme theme)
    {
        theme.BrandColor = "#FFFFFF";
        theme.AccentColor = "#D9D9D9";
        theme.CardColor = "#FFFFFF";
        theme.TextColor = "#111111";
        theme.HeaderTextColor = "#111111";
        theme.MutedColor = "#666666";
        theme.ZebraStripes = false;
        theme.UseColoredEarlyPaymentDiscountBox = false;
    }

    /// <summary>
    /// Example: " DE " becomes "de" and maps to de-DE; null, empty or any other code falls back to
    /// en-GB.
    /// </summary>
    private static string CultureFor(string? language) =>
        language?.Trim().ToLowerInvariant() switch
        {
            "de" => "de-DE",
            "fr" => "fr-FR",
            _ => "en-GB"
        };

    /// <summary>
    /// An invoice with no lines is never a credit note, and a single zero or positive quantity
    /// among negative lines keeps it an invoice.
    /// </summary>
    private static bool IsCreditNote(Invoice invoice) =>
        invoice.Lines.Count > 0 && invoice.Lines.All(line => line.Quantity < 0m);

    /// <summary>
    /// Each call builds a fresh dictionary, so the credit-note override below never affects other
    /// themes; languages other than de and fr get an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> Labels(string? language, bool isCreditNote)
    {
        var labels = language?.Trim().ToLowerInvariant() switch
        {
            "de" => new Dictionary<string, string>
            {
                ["invoice"] = "Rechnung", ["credit_note"] = "Gutschrift", ["invoice_no"] = "Rechnungsnr.", ["date"] = "Rechnungsdatum",
                ["due_date"] = "Fällig am", ["delivery_date"] = "Leistungsdatum", ["buyer_ref"] = "Ihre Referenz", ["seller"] = "Von",
                ["buyer"] = "Rechnung an", ["vat"] = "USt.", ["line"] = "Pos.", ["description"] = "Beschreibung", ["qty"] = "Menge",
                ["unit_price"] = "Einzelpreis", ["line_total"] = "Betrag", ["subtotal"] = "Zwischensumme", ["allowance"] = "Rabatt",
                ["charge"] = "Zuschläge", ["tax_basis"] = "Nettobetrag", ["grand_total"] = "Gesamtbetrag", ["prepaid"] = "Anzahlung",
                ["rounding"] = "Rundung", ["amount_due"] = "Zahlbetrag", ["payment_terms"] = "Zahlungsbedingungen",
                ["payment_details"] = "Bankverbindung", ["scan_to_pay"] = "Zum Bezahlen scannen",
                ["early_payment_discount"] = "Skonto bei Zahlung bis zum", ["discount_amount"] = "Skontobetrag",
                ["iban"] = "IBAN", ["bic"] = "BIC", ["reference"] = "Verwendungszweck", ["notes"] = "Hinweise", ["page"] = "Seite"
            },
            "fr" => new Dictionary<string, string>
            {
                ["invoice"] = "Facture", ["credit_note"] = "Avoir", ["invoice_no"] = "N° de facture", ["date"] = "Date de facture",
                ["due_date"] = "Échéance", ["delivery_date"] = "Date de livraison", ["buyer_ref"] = "Votre référence", ["seller"] = "Émetteur",
                ["buyer"] = "Facturé à", ["vat"] = "TVA", ["line"] = "N°", ["description"] = "Désignation", ["qty"] = "Qté",
                ["unit_price"] = "Prix unitaire", ["line_total"] = "Montant", ["subtotal"] = "Sous-total", ["allowance"] = "Remises",
                ["charge"] = "Majorations", ["tax_basis"] = "Total HT", ["grand_total"] = "Total TTC", ["prepaid"] = "Acompte",
                ["rounding"] = "Arrondi", ["amount_due"] = "Net à payer", ["payment_terms"] = "Conditions de paiement",
                ["payment_details"] = "Coordonnées bancaires", ["scan_to_pay"] = "Scanner pour payer",
                ["early_payment_discount"] = "d'escompte pour paiement avant le", ["discount_amount"] = "Montant de l'escompte",
                ["iban"] = "IBAN", ["bic"] = "BIC", ["reference"] = "Référence", ["notes"] = "Remarques", ["page"] = "Page"
            },
            _ => new Dictionary<string, string>()
        };

        // For de and fr the localized credit-note word replaces the invoice title; for the empty
        // dictionary the English "Credit note" is added as its only entry.
        if (isCreditNote)
            labels["invoice"] = labels.TryGetValue("credit_note", out var creditNote) ? creditNote : "Credit note";
        return labels;
    }
}
