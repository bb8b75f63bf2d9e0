/*
 * Tests how InvoiceDocumentGenerator maps the app's domain Invoice into basic CII, into a PDF with
 * that CII embedded, and into XRechnung UBL. Outputs are read back through the engine's
 * InvoiceConverter and PdfInvoiceReader, or checked with CiiXmlValidator and XRechnungValidator.
 * Other tests cover the legal notes each VAT treatment adds and the mapping errors for data an
 * e-invoice cannot carry. The last tests cover EmbeddedXmlExtractor, which writes the embedded XML
 * of a PDF to a file.
 */
using System.Text;
using UblToZugferd.Engine;
using UblToZugferd.PdfA;
using ZugferdApp.Core.Calculation;
using ZugferdApp.Core.Validation;
using ZugferdApp.Core.Vat;
using ZugferdApp.Zugferd;

namespace ZUGFeRDig.Tests;

public sealed class ZugferdTests
{
    [Fact]
    public void Generate_writes_a_pdf_with_the_cii_embedded_and_the_calculated_totals()
    {
        var invoice = Samples.Invoice();

        // Generate returns both the CII bytes and the PDF that embeds them.
        var documents = InvoiceDocumentGenerator.Generate(invoice, new UblToZugferd.Pdf.InvoiceTheme());

        var xml = Encoding.UTF8.GetString(documents.Xml);
        Assert.Empty(new CiiXmlValidator().Validate(xml).Issues);
        // The expected totals come from the app's own calculator, so the embedded figures must
        // match what the app computes from the lines.
        var totals = InvoiceCalculator.Calculate(invoice.Lines, false);
        var embedded = PdfInvoiceReader.Read(documents.Pdf);
        Assert.Equal("RE-000001", embedded.InvoiceNo);
        Assert.Equal((totals.LineTotalAmount, totals.TaxTotalAmount, totals.GrandTotalAmount, totals.DuePayableAmount),
            (embedded.LineTotalAmount, embedded.TaxTotalAmount, embedded.GrandTotalAmount, embedded.DuePayableAmount));
        // Per-rate VAT: 19 % on 180 + 7.96 = 187.96 gives 35.71, and 7 % on 37.20 gives 2.60.
        Assert.Equal([(19m, 35.71m), (7m, 2.60m)], embedded.Taxes.Select(t => (t.Percent, t.TaxAmount)));
        // The 10 % discount on 2.5 × 80 = 200 is carried as a line allowance of 20.00.
        Assert.Equal(20.00m, embedded.TradeLineItems[0].SpecifiedTradeAllowances.Single().ActualAmount);
        // 225.16 net plus 38.31 VAT gives the 263.47 printed as the amount due.
        Assert.Contains("263.47 EUR", PdfTests.PdfText(documents.Pdf));
    }

    [Fact]
    public void GenerateXml_writes_basic_cii_with_each_legal_note_once()
    {
        var reverse = Samples.Invoice();
        reverse.Lines.ForEach(line => line.VatTreatment = VatTreatment.ReverseCharge);
        var small = Samples.Invoice();
        small.SmallBusinessRule = true;

        var reverseXml = Encoding.UTF8.GetString(InvoiceDocumentGenerator.GenerateXml(reverse));
        var smallXml = Encoding.UTF8.GetString(InvoiceDocumentGenerator.GenerateXml(small));

        Assert.Contains("urn:factur-x.eu:1p0:basic", reverseXml);
        var reverseNote = LegalNotes.Text("reverse_charge", "en")!;
        var smallNote = LegalNotes.Text("small_business", "en")!;
        // Assert.Single with a predicate requires the note exactly once, even though all three
        // lines share the treatment.
        Assert.Single(InvoiceConverter.Read(Encoding.UTF8.GetBytes(reverseXml)).Notes, n => n.Content == reverseNote);
        Assert.Single(InvoiceConverter.Read(Encoding.UTF8.GetBytes(smallXml)).Notes, n => n.Content == smallNote);
        // Reverse-charge VAT is written with the VATEX-EU-AE exemption reason code.
        Assert.Contains("<ram:ExemptionReasonCode>VATEX-EU-AE</ram:ExemptionReasonCode>", reverseXml);
        Assert.True(new CiiXmlValidator().Validate(smallXml).IsValid);

        var exempt = Samples.Invoice();
        // Each line gets its own exemption reason built from its position, so three different
        // notes are expected.
        exempt.Lines.ForEach(line => (line.VatTreatment, line.ExemptionReason) = (VatTreatment.Exempt, "§ 4 Nr. " + line.Position + " UStG"));
        var notes = InvoiceConverter.Read(InvoiceDocumentGenerator.GenerateXml(exempt)).Notes.Select(n => n.Content);
        // Sequence equality also checks order: one note per line, in line order.
        Assert.Equal(exempt.Lines.Select(line => LegalNotes.Text("exempt", "en", line.ExemptionReason)), notes);
    }

    [Fact]
    public void GenerateXRechnungXml_writes_valid_ubl_and_needs_both_email_addresses()
    {
        var xml = Encoding.UTF8.GetString(InvoiceDocumentGenerator.GenerateXRechnungXml(Samples.Invoice()));

        Assert.True(XRechnungValidator.ValidateGeneratedXml(xml).IsValid);
        // The buyer's e-mail becomes its electronic address with scheme EM.
        Assert.Contains("<cbc:EndpointID schemeID=\"EM\">ap@kunde.example</cbc:EndpointID>", xml);

        var noSeller = Samples.Invoice();
        // An address of only whitespace counts as missing, just like null for the customer below.
        noSeller.Seller.Email = " ";
        Assert.Equal("The company email address is required for XRechnung.",
            Assert.Throws<InvoiceMappingException>(() => InvoiceDocumentGenerator.GenerateXRechnungXml(noSeller)).Message);
        var noBuyer = Samples.Invoice();
        noBuyer.Buyer.Email = null;
        Assert.Equal("The customer email address is required for XRechnung.",
            Assert.Throws<InvoiceMappingException>(() => InvoiceDocumentGenerator.GenerateXRechnungXml(noBuyer)).Message);
    }

    [Fact]
    public void Mapping_refuses_what_the_e_invoice_cannot_carry()
    {
        // Local helper: each case starts from a fresh sample, applies one change and returns the
        // mapping error's message.
        string Error(Action<ZugferdApp.Core.Domain.Invoice> change)
        {
            var invoice = Samples.Invoice();
            change(invoice);
            return Assert.Throws<InvoiceMappingException>(() => InvoiceDocumentGenerator.GenerateXml(invoice)).Message;
        }

        // StartsWith because the message goes on after this first sentence.
        Assert.StartsWith("The invoice has no number.", Error(i => i.InvoiceNumber = null));
        Assert.Equal("'XYZ' is not a currency the e-invoicing library supports.", Error(i => i.Currency = "XYZ"));
        // The unit is given as lowercase "zzz" but reported as "ZZZ", so the code is upper-cased
        // before the lookup fails.
        Assert.Equal("'ZZZ' is not a unit code the e-invoicing library supports.", Error(i => i.Lines[0].UnitCode = "zzz"));
        Assert.Equal("'XX' is not a known ISO country code.", Error(i => i.Buyer.Country = "XX"));
    }

    [Fact]
    public void ExtractToFile_writes_the_embedded_invoice_as_xml()
    {
        var folder = TestFiles.NewTempFolder();
        var pdfPath = Path.Combine(folder, "RE-000001.pdf");
        File.WriteAllBytes(pdfPath, InvoiceDocumentGenerator.Generate(Samples.Invoice()).Pdf);
        // The target lies in an "xml" subfolder that does not exist yet.
        var xmlPath = Path.Combine(folder, "xml", "RE-000001.xml");

        EmbeddedXmlExtractor.ExtractToFile(pdfPath, xmlPath);

        var extracted = InvoiceConverter.Read(File.ReadAllBytes(xmlPath));
        // 263.47 is the amount due worked out for the sample invoice.
        Assert.Equal(("RE-000001", 263.47m), (extracted.InvoiceNo, extracted.DuePayableAmount));
    }

    [Fact]
    public void ExtractToFile_refuses_blank_paths_and_pdfs_without_an_invoice()
    {
        var folder = TestFiles.NewTempFolder();
        var plain = Path.Combine(folder, "plain.pdf");
        File.WriteAllBytes(plain, UblToZugferd.Pdf.QuestPdfInvoiceRenderer.Render(InvoiceConverter.Read(TestFiles.Bytes("invoice.cii.xml"))));
        var xmlPath = Path.Combine(folder, "plain.xml");

        // A blank source or target path fails with ArgumentException.
        Assert.Throws<ArgumentException>(() => EmbeddedXmlExtractor.ExtractToFile(" ", xmlPath));
        Assert.Throws<ArgumentException>(() => EmbeddedXmlExtractor.ExtractToFile(plain, ""));
        // A PDF with no embedded invoice fails with InvalidDataException and leaves no output file
        // behind.
        Assert.Throws<InvalidDataException>(() => EmbeddedXmlExtractor.ExtractToFile(plain, xmlPath));
        Assert.False(File.Exists(xmlPath));
    }
}
