/*
 * Exercises the core library without a database: the invoice calculator's rounding and VAT
 * grouping, the invoice, product, company, customer and XRechnung validators, the CII XML checker,
 * invoice numbering, due-date rules, the VAT rate table and the legal notes. Most tests start from
 * the shared Samples invoice, change a few fields and compare the reported rule ids in order.
 * Several validators take a predicate that answers whether a number is still free, so uniqueness
 * can be tested without storage.
 */
using ZugferdApp.Core.Calculation;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Numbering;
using ZugferdApp.Core.Validation;
using ZugferdApp.Core.Vat;

namespace ZUGFeRDig.Tests;

public sealed class CoreTests
{
    /// <summary>
    /// Picks the Rule of each message at one severity, in report order, so tests can compare rule
    /// lists with ordered equality; messages without a rule yield null.
    /// </summary>
    private static IEnumerable<string?> Rules(ValidationResult result, ValidationSeverity severity = ValidationSeverity.Error)
        => result.Messages.Where(m => m.Severity == severity).Select(m => m.Rule);

    [Fact]
    public void Totals_round_each_line_and_each_vat_group_once()
    {
        // Worked example: the VAT is taken once per group on its summed basis, 187.96 × 19% =
        // 35.7124 → 35.71 and 37.20 × 7% = 2.604 → 2.60, so tax is 38.31 and 225.16 + 38.31 =
        // 263.47.
        var totals = InvoiceCalculator.Calculate(Samples.Invoice().Lines, smallBusinessRule: false);

        // The first line shows a 200.00 amount less 20.00 giving 180.00, rounded on its own before
        // grouping.
        Assert.Equal(new LineTotal(1, 200.00m, 20.00m, 180.00m), totals.Lines[0]);
        Assert.Equal([(19m, 187.96m, 35.71m), (7m, 37.20m, 2.60m)], totals.VatBreakdown.Select(r => (r.Percent, r.BasisAmount, r.TaxAmount)));
        Assert.Equal((225.16m, 225.16m, 38.31m, 263.47m, 263.47m),
            (totals.LineTotalAmount, totals.TaxBasisTotalAmount, totals.TaxTotalAmount, totals.GrandTotalAmount, totals.DuePayableAmount));
    }

    [Fact]
    public void The_small_business_rule_makes_every_line_exempt_without_tax()
    {
        var lines = Samples.Invoice().Lines;

        var totals = InvoiceCalculator.Calculate(lines, smallBusinessRule: true);

        // With the rule off, a line keeps its own treatment, as the second check shows.
        Assert.Equal(VatTreatment.SmallBusiness, InvoiceCalculator.EffectiveTreatment(lines[0], true));
        Assert.Equal(VatTreatment.ReducedRate, InvoiceCalculator.EffectiveTreatment(lines[1], false));
        // All lines collapse into one exempt row at 0% whose basis equals the net total, so the
        // amount due equals that net total.
        var row = Assert.Single(totals.VatBreakdown);
        Assert.Equal((VatCategoryCode.E, 0m, 225.16m, 0m), (row.Category, row.Percent, row.BasisAmount, row.TaxAmount));
        Assert.Equal(225.16m, totals.DuePayableAmount);
    }

    [Fact]
    public void Exempt_lines_are_grouped_by_their_exemption_reason()
    {
        // Both lines carry 19% yet must come out at 0% with no tax because their treatment is
        // Exempt.
        var lines = new List<InvoiceLine>
        {
            Samples.Line(1, "Course", 1m, "C62", 100m, 19m, VatTreatment.Exempt),
            Samples.Line(2, "Exam", 1m, "C62", 50m, 19m, VatTreatment.Exempt),
        };
        lines[0].ExemptionReason = "§ 4 Nr. 21 UStG";
        lines[1].ExemptionReason = "§ 4 Nr. 22 UStG";

        var rows = InvoiceCalculator.Calculate(lines, false).VatBreakdown;

        // Different reasons must produce separate rows, one per reason, in line order.
        Assert.Equal(["§ 4 Nr. 21 UStG", "§ 4 Nr. 22 UStG"], rows.Select(r => r.ExemptionReasonText));
        Assert.All(rows, r => Assert.Equal((VatCategoryCode.E, 0m, 0m), (r.Category, r.Percent, r.TaxAmount)));
    }

    [Fact]
    public void A_complete_invoice_is_valid_with_only_warnings_left()
    {
        var invoice = Samples.Invoice();
        invoice.Iban = null;
        invoice.BuyerReference = null;

        // The predicate reports every invoice number as free, so BR-02 cannot fire.
        var result = InvoiceValidator.Validate(invoice, _ => true);

        Assert.True(result.IsValid);
        Assert.Contains("CII-BANK-DETAILS", Rules(result, ValidationSeverity.Warning));
        // A missing buyer reference still produces a message, but it must not be an error since
        // the result stays valid.
        Assert.Contains(result.Messages, m => m.Field == nameof(Invoice.BuyerReference));
    }

    [Fact]
    public void InvoiceValidator_reports_missing_parties_lines_and_line_data()
    {
        var empty = new Invoice();
        // A blank invoice yields exactly these three errors in this order.
        Assert.Equal(["BR-07", "BR-16", "BR-CO-26"], Rules(InvoiceValidator.Validate(empty)));

        var invoice = Samples.Invoice();
        invoice.Lines[1].Name = " ";
        invoice.Lines[1].UnitCode = "";
        invoice.Lines[2].UnitPrice = -1m;
        var messages = InvoiceValidator.Validate(invoice).Messages.Where(m => m.Severity == ValidationSeverity.Error).ToList();

        Assert.Equal(["BR-25", "BR-23", "BR-27"], messages.Select(m => m.Rule));
        Assert.Equal(["Line 2: ", "Line 2: ", "Line 3: "], messages.Select(m => m.Message[..8]));
    }

    [Fact]
    public void InvoiceValidator_applies_the_vat_rules_of_each_treatment()
    {
        var invoice = Samples.Invoice();
        invoice.Lines[0].VatTreatment = VatTreatment.ReverseCharge;
        invoice.Lines[1].VatTreatment = VatTreatment.Exempt;
        invoice.Seller.VatNumber = null;
        // A tax number alone is not enough: the seller still gets BR-AE-02 once a line is reverse
        // charge.
        invoice.Seller.TaxNumber = "12/345/67890";
        invoice.Buyer.VatNumber = null;

        var messages = InvoiceValidator.Validate(invoice).Messages.Where(m => m.Severity == ValidationSeverity.Error).ToList();

        Assert.Equal([("Lines", "BR-E-10"), ("Seller.VatNumber", "BR-AE-02"), ("Buyer.VatNumber", "BR-AE-02")], messages.Select(m => (m.Field, m.Rule)));
    }

    [Fact]
    public void InvoiceValidator_refuses_a_number_in_use_and_checks_electronic_delivery_data()
    {
        var invoice = Samples.Invoice();
        // The predicate reports the sample's own number as taken, which must produce BR-02 and
        // nothing else.
        Assert.Equal(["BR-02"], Rules(InvoiceValidator.Validate(invoice, number => number != "RE-000001")));
        Assert.True(InvoiceValidator.Validate(invoice, _ => true, requireElectronicDelivery: true).IsValid);

        invoice.Seller.Street = "";
        invoice.Buyer.Street = "";
        invoice.Buyer.VatNumber = null;
        invoice.Iban = "DE02120300000000202052";
        invoice.Bic = "BYLA";
        // Without electronic delivery the blank streets, missing buyer VAT id and odd bank data
        // are not errors.
        Assert.True(InvoiceValidator.Validate(invoice).IsValid);
        Assert.Equal(["CII-SELLER-STREET", "CII-BUYER-STREET", "CII-BUYER-VAT-ID", "CII-IBAN-FORMAT", "CII-BIC-FORMAT"],
            Rules(InvoiceValidator.Validate(invoice, requireElectronicDelivery: true)));

        invoice.Iban = null;
        // Removing the IBAN switches the bank rule from a format check to a missing check.
        Assert.Contains("CII-IBAN-MISSING", Rules(InvoiceValidator.Validate(invoice, requireElectronicDelivery: true)));
    }

    [Fact]
    public void ProductValidator_applies_the_import_rules_to_one_product()
    {
        Assert.True(ProductValidator.Validate(new Product { ProductCode = "P1", Name = "Cable" }).IsValid);

        // One product breaks every rule, and the messages must come back in this field order; a
        // lead time of 0 counts as invalid.
        var result = ProductValidator.Validate(new Product { UnitCode = "", DefaultUnitPrice = -1m, OnHand = -2m, LeadTimeDays = 0 });

        Assert.Equal(["ProductCode", "Name", "UnitCode", "DefaultUnitPrice", "OnHand", "LeadTimeDays"], result.Messages.Select(m => m.Field));
    }

    [Fact]
    public void CompanyValidator_checks_identity_rates_and_numbering()
    {
        Assert.Empty(CompanyValidator.Validate(Samples.Company()).Messages);

        // The reduced rates hold a duplicate 7 and a 25 above the standard 19, and padding 13 and
        // next number 0 are both outside the accepted values.
        var company = new Company { Country = "AT", StandardVatRate = 19m, ReducedVatRates = [7m, 7m, 25m], NumberPadding = 13, NextInvoiceNumber = 0 };
        var result = CompanyValidator.Validate(company);

        // Only two of the messages carry a rule id; the rate and numbering problems are reported
        // without one.
        Assert.Equal(["BR-10", "BR-CO-26"], result.Messages.Where(m => m.Rule is not null).Select(m => m.Rule));
        Assert.Contains(result.Messages, m => m.Message == "A reduced rate cannot be as high as the standard rate.");
        Assert.Contains(result.Messages, m => m.Message == "The same reduced rate is listed twice.");
        Assert.Contains(result.Messages, m => m.Severity == ValidationSeverity.Warning && m.Message.StartsWith("AT's standard VAT rate is 20%"));
        Assert.Contains(result.Messages, m => m.Field == nameof(Company.NextInvoiceNumber));
        Assert.Contains(result.Messages, m => m.Field == nameof(Company.NumberPadding));
    }

    [Fact]
    public void CustomerValidator_checks_the_bill_to_party_and_its_number()
    {
        Assert.True(CustomerValidator.Validate(Samples.Customer(), _ => true).IsValid);

        var customer = Samples.Customer();
        customer.Country = "Germany";
        customer.DefaultCurrency = "EURO";
        customer.EarlyPaymentDiscountPercent = 2m;
        customer.EarlyPaymentDiscountDays = 0;
        customer.Email = "nobody";
        // The predicate reports the customer number as taken, adding the last error; discount days
        // of 0 clash with a 2% discount.
        var result = CustomerValidator.Validate(customer, _ => false);

        Assert.Equal(["Country", "DefaultCurrency", "EarlyPaymentDiscountDays", "CustomerNumber"],
            result.Messages.Where(m => m.Severity == ValidationSeverity.Error).Select(m => m.Field));
        // A malformed email is only a warning.
        Assert.Contains(result.Messages, m => m.Field == "Email" && m.Severity == ValidationSeverity.Warning);
    }

    [Fact]
    public void XRechnungValidator_needs_reference_contacts_and_iban()
    {
        Assert.True(XRechnungValidator.Validate(Samples.Invoice()).IsValid);

        var invoice = Samples.Invoice();
        invoice.BuyerReference = null;
        invoice.Seller.Email = null;
        invoice.Seller.Phone = null;
        invoice.Buyer.Email = null;
        invoice.Iban = null;
        var result = XRechnungValidator.Validate(invoice);

        // XRechnung turns the missing reference, contacts and IBAN into errors, reported in this
        // order.
        Assert.Equal(["BR-DE-15", "BR-DE-7", "BR-DE-6", "BT-49", "BT-84"], Rules(result));
        // The bank-details warning from InvoiceValidator is not repeated here.
        Assert.DoesNotContain(result.Messages, m => m.Rule == "CII-BANK-DETAILS");
    }

    [Fact]
    public void XRechnungValidator_checks_the_generated_ubl()
    {
        // Checks escalate: blank text, then unparsable XML, then a root outside the UBL Invoice
        // namespace each stop with a single rule.
        Assert.Equal(["XR-XML-EMPTY"], Rules(XRechnungValidator.ValidateGeneratedXml(" ")));
        Assert.Equal(["XR-XML-PARSE"], Rules(XRechnungValidator.ValidateGeneratedXml("<Invoice")));
        Assert.Equal(["XR-UBL-ROOT"], Rules(XRechnungValidator.ValidateGeneratedXml("<Invoice/>")));
        var bare = "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\"/>";
        // A correctly namespaced but empty root reaches the content checks and reports each
        // missing business term.
        Assert.Equal(["BT-24", "BT-23", "BT-1", "BT-2", "BT-5", "BR-DE-15", "BT-34", "BT-49", "BR-16"], Rules(XRechnungValidator.ValidateGeneratedXml(bare)));
    }

    [Fact]
    public void CiiXmlValidator_finds_broken_totals_and_empty_elements()
    {
        // The test data file must pass with no issues before it is broken.
        var cii = File.ReadAllText(TestFiles.Data("invoice.cii.xml"));
        Assert.Empty(new CiiXmlValidator().Validate(cii).Issues);

        // The search text includes the newline and indent before TaxBasisTotalAmount so only the
        // document-level total is changed, not a line-level one.
        var broken = cii
            .Replace("<ram:LineTotalAmount>100.00</ram:LineTotalAmount>\n        <ram:TaxBasisTotalAmount>", "<ram:LineTotalAmount>90.00</ram:LineTotalAmount>\n        <ram:TaxBasisTotalAmount>")
            .Replace("<ram:GrandTotalAmount>119.00</ram:GrandTotalAmount>", "<ram:GrandTotalAmount>118.00</ram:GrandTotalAmount>")
            .Replace("<ram:BuyerReference>LEITWEG-1</ram:BuyerReference>", "<ram:BuyerReference> </ram:BuyerReference>");
        var result = new CiiXmlValidator().Validate(broken);

        Assert.False(result.IsValid);
        // The altered line total and grand total break three sum rules, and a whitespace-only
        // buyer reference counts as empty.
        Assert.Equal(["BR-CO-10", "BR-CO-15", "BR-CO-16", "CII-R74"], result.Issues.Select(i => i.RuleId));
    }

    [Fact]
    public void Numbering_pads_the_counter_and_advances_past_the_used_number()
    {
        var company = new Company { InvoiceNumberPrefix = "RE-2026-", NextInvoiceNumber = 7, NumberPadding = 4 };
        // The counter is zero-padded to four digits after the prefix.
        Assert.Equal("RE-2026-0007", InvoiceNumbering.Next(company));

        InvoiceNumbering.Advance(company, "RE-2026-0007");
        Assert.Equal(8, company.NextInvoiceNumber);
        // Advancing with an older number leaves the counter at 8; it never moves backwards.
        InvoiceNumbering.Advance(company, "RE-2026-0003");
        Assert.Equal(8, company.NextInvoiceNumber);
    }

    [Fact]
    public void DueDateRules_turn_rules_into_dates_and_terms_into_rules()
    {
        var date = new DateOnly(2026, 12, 10);
        // Thirty days from ten days into December lands in January of the next year.
        Assert.Equal(new DateOnly(2027, 1, 9), DueDateRules.Apply(DueDateRule.Days30, date));
        Assert.Equal(date, DueDateRules.Apply(DueDateRule.Immediate, date));
        // A custom rule has no fixed offset, so no date is returned.
        Assert.Null(DueDateRules.Apply(DueDateRule.Custom, date));
        Assert.Equal(DueDateRule.Days14, DueDateRules.FromDays(14));
        // Day counts without a matching rule map to Custom.
        Assert.Equal(DueDateRule.Custom, DueDateRules.FromDays(21));
    }

    [Fact]
    public void VatRateTable_knows_the_countries_of_the_migration()
    {
        // Country codes are matched regardless of case.
        Assert.True(VatRateTable.IsKnown("de"));
        Assert.Equal(8.1m, VatRateTable.For("CH").Standard);
        // Reduced rates come back in this order.
        Assert.Equal([10m, 5.5m, 2.1m], VatRateTable.For("FR").Reduced);
        Assert.False(VatRateTable.IsKnown("US"));
    }

    [Fact]
    public void LegalNotes_give_the_note_of_each_key_in_each_language()
    {
        Assert.Equal(["de", "en", "fr"], LegalNotes.SupportedLanguages);
        Assert.Contains("§ 13b UStG", LegalNotes.Text("reverse_charge", "de"));
        // The third argument is inserted into the exempt note text.
        Assert.Contains("§ 4 Nr. 21 UStG", LegalNotes.Text("exempt", "en", "§ 4 Nr. 21 UStG"));
        Assert.Contains("§ 19", LegalNotes.Text(VatRules.For(VatTreatment.SmallBusiness).LegalNoteKey, "fr"));
        // A null key yields null instead of a text.
        Assert.Null(LegalNotes.Text(null, "de"));
    }
}
