/*
 * Builds a library invoice descriptor from a finalised invoice for serialisation as e-invoicing
 * output. The totals are calculated once and that one result feeds the line amounts, discount
 * allowances, VAT breakdown rows and document totals, so these figures come from a single
 * calculation. Each line's VAT rule is derived the same way when writing legal notes and when
 * writing line items, from the line and the invoice's small-business setting. Party, payment,
 * reference, date and note data are copied across with blank strings dropped, and missing or
 * unsupported codes raise InvoiceMappingException before a descriptor is returned.
 */
using ZugferdApp.Core.Calculation;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Vat;
using s2industries.ZUGFeRD;

namespace ZugferdApp.Zugferd;

/// <summary>
/// Translates an <see cref="Invoice"/> into the e-invoicing library's
/// <see cref="InvoiceDescriptor"/>.
/// </summary>
/// <remarks>
/// Kept separate from <see cref="InvoiceDocumentGenerator"/> so that the mapping can be
/// inspected without serialising.
/// </remarks>
public static class InvoiceDescriptorMapper
{
    /// <summary>Builds a descriptor from an invoice.</summary>
    /// <exception cref="InvoiceMappingException">The invoice cannot be mapped.</exception>
    public static InvoiceDescriptor ToDescriptor(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // The number is checked before any mapping because it becomes the document identifier and
        // also the payment reference.
        if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
        {
            throw new InvoiceMappingException(
                "The invoice has no number. Finalise it before generating output.");
        }

        // Currency is mapped before the totals are calculated, so a missing or unsupported
        // currency fails first; the mapped value is reused for the line allowances.
        var currency = CodeMapping.Currency(invoice.Currency);
        var totals = InvoiceCalculator.Calculate(invoice.Lines, invoice.SmallBusinessRule);

        var descriptor = InvoiceDescriptor.CreateInvoice(
            invoice.InvoiceNumber.Trim(),
            ToDateTime(invoice.InvoiceDate),
            currency,
            invoice.InvoiceNumber.Trim());
        descriptor.Type = InvoiceType.Invoice;

        MapParties(invoice, descriptor);
        MapReferences(invoice, descriptor);
        MapServiceDate(invoice, descriptor);
        MapPayment(invoice, descriptor);
        MapNotes(invoice, descriptor);
        MapLines(invoice, descriptor, totals, currency);
        MapTaxes(descriptor, totals);

        // Only the line total, tax basis, tax total, grand total and due payable amounts are
        // supplied; every other position is passed null.
        descriptor.SetTotals(
            totals.LineTotalAmount,
            null,
            null,
            totals.TaxBasisTotalAmount,
            totals.TaxTotalAmount,
            totals.GrandTotalAmount,
            null,
            totals.DuePayableAmount,
            null);
        return descriptor;
    }

    private static void MapParties(Invoice invoice, InvoiceDescriptor descriptor)
    {
        // The seller's name is reused as the trading business name, and the country mapping throws
        // when the country is blank or unknown.
        descriptor.SetSeller(
            invoice.Seller.Name,
            invoice.Seller.PostalCode,
            invoice.Seller.City,
            invoice.Seller.Street,
            CodeMapping.Country(invoice.Seller.Country),
            null,
            null,
            new LegalOrganization
            {
                TradingBusinessName = invoice.Seller.Name,
            },
            null,
            null,
            null);

        // A VAT number is registered under scheme VA and a tax number under FC; both can be added,
        // and a blank one is skipped.
        if (!string.IsNullOrWhiteSpace(invoice.Seller.VatNumber))
        {
            descriptor.AddSellerTaxRegistration(
                invoice.Seller.VatNumber.Trim(), TaxRegistrationSchemeID.VA);
        }
        if (!string.IsNullOrWhiteSpace(invoice.Seller.TaxNumber))
        {
            descriptor.AddSellerTaxRegistration(
                invoice.Seller.TaxNumber.Trim(), TaxRegistrationSchemeID.FC);
        }
        if (HasContactDetails(invoice.Seller))
        {
            // When only an email or phone is present, the seller's name stands in for the contact
            // person.
            descriptor.SetSellerContact(
                string.IsNullOrWhiteSpace(invoice.Seller.ContactPerson)
                    ? invoice.Seller.Name
                    : invoice.Seller.ContactPerson,
                "",
                invoice.Seller.Email,
                invoice.Seller.Phone,
                "");
        }

        descriptor.SetBuyer(
            invoice.Buyer.Name,
            invoice.Buyer.PostalCode,
            invoice.Buyer.City,
            invoice.Buyer.Street,
            CodeMapping.Country(invoice.Buyer.Country),
            null,
            null,
            "",
            new LegalOrganization
            {
                TradingBusinessName = invoice.Buyer.Name,
            },
            null,
            null);

        if (!string.IsNullOrWhiteSpace(invoice.Buyer.VatNumber))
        {
            descriptor.AddBuyerTaxRegistration(
                invoice.Buyer.VatNumber.Trim(), TaxRegistrationSchemeID.VA);
        }
        if (HasContactDetails(invoice.Buyer))
        {
            // Unlike the seller, the buyer contact gets the ContactPerson value as it is, with no
            // fallback to the buyer name.
            descriptor.SetBuyerContact(
                invoice.Buyer.ContactPerson,
                "",
                invoice.Buyer.Email,
                invoice.Buyer.Phone,
                "");
        }
    }

    private static void MapReferences(Invoice invoice, InvoiceDescriptor descriptor)
    {
        // A blank buyer reference becomes null through Trimmed.
        descriptor.ReferenceOrderNo = Trimmed(invoice.BuyerReference);

        if (!string.IsNullOrWhiteSpace(invoice.PurchaseOrderNumber))
        {
            descriptor.SetBuyerOrderReferenceDocument(
                invoice.PurchaseOrderNumber.Trim(),
                null);
        }
        if (!string.IsNullOrWhiteSpace(invoice.ContractNumber))
        {
            descriptor.SetContractReferencedDocument(
                invoice.ContractNumber.Trim(),
                null);
        }
    }

    private static void MapServiceDate(Invoice invoice, InvoiceDescriptor descriptor)
    {
        // With an end date, the service dates form a billing period from ServiceDateFrom to that
        // end; without one, ServiceDateFrom alone becomes the actual delivery date.
        if (invoice.ServiceDateTo is { } to)
        {
            descriptor.SetBillingPeriod(ToDateTime(invoice.ServiceDateFrom), ToDateTime(to));
        }
        else
        {
            descriptor.ActualDeliveryDate = ToDateTime(invoice.ServiceDateFrom);
        }
    }

    private static void MapPayment(Invoice invoice, InvoiceDescriptor descriptor)
    {
        // BT-83 remittance information
        descriptor.PaymentReference = Trimmed(invoice.InvoiceNumber);

        // Payment means and the creditor account are written only when an IBAN is given; spaces
        // are removed, so "AB12 3456" becomes "AB123456".
        if (!string.IsNullOrWhiteSpace(invoice.Iban))
        {
            // SEPA credit transfer to the seller's account.
            descriptor.SetPaymentMeans(PaymentMeansTypeCodes.SEPACreditTransfer);
            descriptor.AddCreditorFinancialAccount(
                invoice.Iban.Trim().Replace(" ", string.Empty),
                Trimmed(invoice.Bic),
                null,
                null,
                Trimmed(invoice.BankName),
                invoice.Seller.Name);
        }

        // Payment terms are always added with the due date; their description is null when no
        // early-payment discount applies.
        descriptor.AddTradePaymentTerms(
            PaymentTermsDescription(invoice),
            ToDateTime(invoice.DueDate));
    }

    /// <summary>
    /// The BT-20 wording carrying the early-payment discount terms, in the invoice language, or
    /// null when no discount is configured.
    /// </summary>
    private static string? PaymentTermsDescription(Invoice invoice)
    {
        // Both the percentage and the day count must be positive, otherwise no discount wording is
        // produced.
        if (invoice.EarlyPaymentDiscountPercent <= 0
            || invoice.EarlyPaymentDiscountDays <= 0)
        {
            return null;
        }
        // The discount deadline counts from the invoice date, so 14 days gives the date two weeks
        // after the invoice date.
        var deadline = invoice.InvoiceDate.AddDays(invoice.EarlyPaymentDiscountDays);
        // A null language is treated as German and any language other than de or fr uses en-GB;
        // the "0.##" format drops trailing zeros, so 2 becomes "2" and 2.5 becomes "2,5" under
        // de-DE.
        var culture = (invoice.Language ?? "de").ToLowerInvariant() switch
        {
            "de" => System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
            "fr" => System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
            _ => System.Globalization.CultureInfo.GetCultureInfo("en-GB"),
        };
        var percent = invoice.EarlyPaymentDiscountPercent.ToString("0.##", culture);
        var date = deadline.ToDateTime(TimeOnly.MinValue).ToString("d", culture);
        // The wording follows the same language choice; the German and French texts put a space
        // before the percent sign, the English one does not.
        return (invoice.Language ?? "de").ToLowerInvariant() switch
        {
            "de" => $"{percent} % Skonto bei Zahlung bis zum {date}",
            "fr" => $"{percent} % d'escompte pour paiement avant le {date}",
            _ => $"{percent}% early payment discount if paid by {date}",
        };
    }

    private static void MapNotes(Invoice invoice, InvoiceDescriptor descriptor)
    {
        // Each line yields its rule's legal note text with the line's exemption reason; blank
        // results are dropped and Distinct keeps one copy of text shared by several lines.
        foreach (var note in invoice.Lines
            .Select(line => (line, rule: VatRules.For(InvoiceCalculator.EffectiveTreatment(
                line, invoice.SmallBusinessRule))))
            .Select(x => LegalNotes.Text(
                x.rule.LegalNoteKey, invoice.Language, ExemptionReasonFor(x.line, x.rule)))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Distinct())
        {
            descriptor.AddNote(note, SubjectCodes.TXD);
        }
        // User notes are tagged AAI and the footer text AAK, both written after the TXD legal
        // notes.
        if (!string.IsNullOrWhiteSpace(invoice.Notes))
        {
            descriptor.AddNote(invoice.Notes.Trim(), SubjectCodes.AAI);
        }
        if (!string.IsNullOrWhiteSpace(invoice.FooterText))
        {
            descriptor.AddNote(invoice.FooterText.Trim(), SubjectCodes.AAK);
        }
    }

    private static void MapLines(
        Invoice invoice,
        InvoiceDescriptor descriptor,
        InvoiceTotals totals,
        CurrencyCodes currency)
    {
        foreach (var line in invoice.Lines)
        {
            var rule = VatRules.For(InvoiceCalculator.EffectiveTreatment(
                line, invoice.SmallBusinessRule));
            // Single throws when the calculated totals hold no entry or more than one entry for
            // this position, so line positions must be unique and match the calculation.
            var lineTotal = totals.Lines.Single(l => l.Position == line.Position);

            // The VAT percent written for the line comes from the rule's EffectivePercent applied
            // to the line's entered percent, and the net amount from the calculated totals.
            var item = descriptor.AddTradeLineItem(
                line.Position.ToString(),
                line.Name.Trim(),
                line.UnitPrice,
                CodeMapping.Unit(line.UnitCode),
                Trimmed(line.Description),
                null,
                null,
                line.Quantity,
                lineTotal.NetAmount,
                TaxTypes.VAT,
                CodeMapping.Category(rule.Category),
                rule.EffectivePercent(line.VatPercent),
                null,
                null,
                Trimmed(line.ProductCode),
                "",
                "",
                null,
                "",
                "",
                null,
                null,
                null);

            // An allowance is attached only for a non-zero discount, carrying the gross line
            // amount, the discount amount, the line's percentage and the localised reason text.
            if (lineTotal.DiscountAmount != 0)
            {
                item.AddSpecifiedTradeAllowance(
                    currency,
                    lineTotal.GrossLineAmount,
                    lineTotal.DiscountAmount,
                    line.DiscountPercent,
                    DiscountReason(invoice.Language));
            }
            // Free-text exemption reasons are written only when the rule asks for one and the user
            // entered it; the VATEX code below depends on the rule alone.
            if (rule.RequiresExemptionReasonText
                && !string.IsNullOrWhiteSpace(line.ExemptionReason))
            {
                item.TaxExemptionReason = line.ExemptionReason.Trim();
            }
            if (rule.ExemptionReasonCode is { } vatex)
            {
                item.TaxExemptionReasonCode = CodeMapping.ExemptionReason(vatex);
            }
        }
    }

    private static void MapTaxes(InvoiceDescriptor descriptor, InvoiceTotals totals)
    {
        // One breakdown group per row of the VAT breakdown, each carrying its own exemption reason.
        foreach (var row in totals.VatBreakdown)
        {
            // Each breakdown row becomes one applicable trade tax, and a blank exemption code maps
            // to null rather than failing.
            descriptor.AddApplicableTradeTax(
                row.BasisAmount,
                row.Percent,
                row.TaxAmount,
                TaxTypes.VAT,
                CodeMapping.Category(row.Category),
                null,
                CodeMapping.ExemptionReason(row.ExemptionReasonCode),
                row.ExemptionReasonText,
                null);
        }
    }

    /// <summary>The line discount wording in the invoice language.</summary>
    private static string DiscountReason(string? language) => (language ?? "de").ToLowerInvariant() switch
    {
        "fr" => "Remise",
        "en" => "Discount",
        _ => "Rabatt",
    };

    /// <summary>The exemption reason the user entered on the line, when the rule needs one.</summary>
    private static string? ExemptionReasonFor(InvoiceLine line, VatRule rule)
    {
        // Returning null here means the legal note is built without any user-entered reason for
        // rules that do not ask for one.
        if (!rule.RequiresExemptionReasonText)
        {
            return null;
        }
        return line.ExemptionReason;
    }

    /// <summary>
    /// Any one of contact person, email or phone is enough to write a contact block.
    /// </summary>
    private static bool HasContactDetails(PartySnapshot party)
        => !string.IsNullOrWhiteSpace(party.ContactPerson)
        || !string.IsNullOrWhiteSpace(party.Email)
        || !string.IsNullOrWhiteSpace(party.Phone);

    /// <summary>
    /// Blank or whitespace values become null, so optional fields are left unset instead of written
    /// as empty text.
    /// </summary>
    private static string? Trimmed(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Dates become midnight DateTime values, because the library's date setters take DateTime.
    /// </summary>
    private static DateTime ToDateTime(DateOnly date) => date.ToDateTime(TimeOnly.MinValue);
}
