/*
 * Tests the conversion engine that turns UBL invoice XML into CII and back. Sample files are
 * loaded through TestFiles and passed to InvoiceConverter's Read, Write and Convert methods. The
 * results are checked either by parsing the output with XDocument and looking up single elements,
 * or by reading it back into a descriptor and comparing fields. Further tests cover a full UBL →
 * CII → UBL round trip that must stay byte-stable, writing to a folder that does not exist yet,
 * sniffing the format from raw bytes, and refusing PDF and unknown input.
 */
using System.Text;
using System.Xml.Linq;
using s2industries.ZUGFeRD;
using UblToZugferd.Engine;
using UblToZugferd.Engine.Formats;

namespace ZUGFeRDig.Tests;

public sealed class EngineTests
{
    /// <summary>
    /// XName lookups match the namespace URI plus the local name, so CII elements are found
    /// whatever prefix the output uses for this namespace.
    /// </summary>
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    [Fact]
    public void Ubl_is_converted_to_cii_with_the_basic_profile()
    {
        // No source format is passed here, unlike the CII test below, so the input's format is
        // left to the engine.
        var cii = InvoiceConverter.Convert(TestFiles.Bytes("invoice.ubl.xml"), InvoiceFormat.Cii);

        var root = XDocument.Parse(Encoding.UTF8.GetString(cii)).Root!;
        Assert.Equal("CrossIndustryInvoice", root.Name.LocalName);
        // The guideline parameter carries the Basic profile URN, which is the profile CII output
        // gets when no options are given; Single() also fails if the element appears twice.
        Assert.Equal("urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic", root.Descendants(Ram + "GuidelineSpecifiedDocumentContextParameter").Single().Value);
        // ram:ID also occurs under parties and lines, so only the one whose parent is
        // ExchangedDocument holds the invoice number.
        Assert.Equal("UBL-2026-001", root.Descendants(Ram + "ID").First(e => e.Parent!.Name.LocalName == "ExchangedDocument").Value);
        // CII writes dates in compact yyyyMMdd form, whereas the UBL output below uses yyyy-MM-dd.
        Assert.Equal("20261102", root.Descendants(Ram + "IssueDateTime").Single().Value);
        Assert.Equal("277.80", root.Descendants(Ram + "DuePayableAmount").Single().Value);
        Assert.Equal(2, root.Descendants(Ram + "IncludedSupplyChainTradeLineItem").Count());
        // The converted document must pass the CII validator with no issues at all, not just
        // without errors.
        Assert.Empty(new ZugferdApp.Core.Validation.CiiXmlValidator().Validate(Encoding.UTF8.GetString(cii)).Issues);
    }

    [Fact]
    public void Cii_is_converted_to_ubl_with_the_xrechnung_customization()
    {
        var ubl = InvoiceConverter.Convert(TestFiles.Bytes("invoice.cii.xml"), InvoiceFormat.Ubl, InvoiceFormat.Cii);

        var root = XDocument.Parse(Encoding.UTF8.GetString(ubl)).Root!;
        Assert.Equal("Invoice", root.Name.LocalName);
        // Without options, UBL output gets the XRechnung 3.0 customization ID.
        Assert.Equal("urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", root.Element(Cbc + "CustomizationID")!.Value);
        Assert.Equal("CII-2026-007", root.Element(Cbc + "ID")!.Value);
        Assert.Equal("2026-12-01", root.Element(Cbc + "IssueDate")!.Value);
        Assert.Equal("2026-12-15", root.Element(Cbc + "DueDate")!.Value);
        Assert.Equal("LEITWEG-1", root.Element(Cbc + "BuyerReference")!.Value);
        Assert.Equal("119.00", root.Descendants(Cbc + "PayableAmount").Single().Value);
    }

    [Fact]
    public void A_round_trip_from_ubl_through_cii_keeps_the_invoice()
    {
        // The first Read is given no format and must detect UBL itself; the later Read at the end
        // of this block is told UBL explicitly.
        var original = InvoiceConverter.Read(TestFiles.Bytes("invoice.ubl.xml"));
        var cii = InvoiceConverter.Write(original, InvoiceFormat.Cii);
        var ubl = InvoiceConverter.Convert(cii, InvoiceFormat.Ubl);
        var back = InvoiceConverter.Read(ubl, InvoiceFormat.Ubl);

        Assert.Equal(original.InvoiceNo, back.InvoiceNo);
        Assert.Equal(new DateTime(2026, 11, 2), back.InvoiceDate);
        Assert.Equal(new DateTime(2026, 10, 30), back.ActualDeliveryDate);
        Assert.Equal(new DateTime(2026, 11, 16), back.PaymentTerms.Single().DueDate);
        Assert.Equal("Muster Werkstatt GmbH", back.Seller!.Name);
        Assert.Equal("Hauptstraße 5", back.Seller.Street);
        Assert.Equal("DE123456789", back.SellerTaxRegistration.Single().No);
        Assert.Equal("billing@muster-werkstatt.de", back.SellerElectronicAddress!.Address);
        Assert.Equal("+49 30 123456", back.SellerContact!.PhoneNo);
        Assert.Equal("Kunde AG", back.Buyer!.Name);
        Assert.Equal(CountryCodes.DE, back.Buyer.Country);
        Assert.Equal("DE02120300000000202051", back.CreditorBankAccounts.Single().IBAN);
        Assert.Equal(
            original.TradeLineItems.Select(l => (l.LineID, l.Name, l.BilledQuantity, l.UnitCode, l.NetUnitPrice, l.LineTotalAmount, l.TaxPercent)),
            back.TradeLineItems.Select(l => (l.LineID, l.Name, l.BilledQuantity, l.UnitCode, l.NetUnitPrice, l.LineTotalAmount, l.TaxPercent)));
        Assert.Equal(
            original.Taxes.Select(t => (t.CategoryCode, t.Percent, t.BasisAmount, t.TaxAmount)),
            back.Taxes.Select(t => (t.CategoryCode, t.Percent, t.BasisAmount, t.TaxAmount)));
        // Worked totals: 237.20 net plus 40.60 VAT gives 277.80. There are no document allowances,
        // so the tax basis equals the line total, and there is no prepayment, so the amount due
        // equals the grand total.
        Assert.Equal((237.20m, 237.20m, 40.60m, 277.80m, 277.80m),
            (back.LineTotalAmount, back.TaxBasisAmount, back.TaxTotalAmount, back.GrandTotalAmount, back.DuePayableAmount));
        // Writing the read-back descriptor again must give byte-identical UBL, so Read followed by
        // Write loses or reorders nothing. The next line checks the same for CII.
        Assert.Equal(ubl, InvoiceConverter.Write(back, InvoiceFormat.Ubl));
        Assert.Equal(cii, InvoiceConverter.Write(InvoiceConverter.Read(cii), InvoiceFormat.Cii));
    }

    [Fact]
    public void ConvertFile_creates_the_output_folder_and_writes_the_chosen_profile()
    {
        // The "out" subfolder does not exist yet. DefaultExtension for CII yields the ".cii.xml"
        // suffix checked below.
        var output = Path.Combine(TestFiles.NewTempFolder(), "out", "invoice" + InvoiceConverter.DefaultExtension(InvoiceFormat.Cii));

        // The options override the default Basic profile, and the XRechnung URN is then expected
        // in the written file.
        InvoiceConverter.ConvertFile(TestFiles.Data("invoice.ubl.xml"), output, InvoiceFormat.Cii,
            options: new XmlConversionOptions { Profile = Profile.XRechnung });

        Assert.EndsWith(".cii.xml", output);
        Assert.Contains("urn:xeinkauf.de:kosit:xrechnung_3.0", File.ReadAllText(output));
    }

    /// <summary>
    /// Detection works on bytes alone: a %PDF header means a PDF, and a CrossIndustryInvoice root
    /// means CII whatever its namespace. A leading byte-order mark does not hide a UBL root.
    /// CreditNote counts as UBL even without a namespace, and an unrecognised root comes back as
    /// Auto.
    /// </summary>
    [Theory]
    [InlineData("%PDF-1.7\n", InvoiceFormat.ZugferdPdf)]
    [InlineData("<rsm:CrossIndustryInvoice xmlns:rsm=\"x\"/>", InvoiceFormat.Cii)]
    [InlineData("\uFEFF<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\"/>", InvoiceFormat.Ubl)]
    [InlineData("<CreditNote/>", InvoiceFormat.Ubl)]
    [InlineData("<Order/>", InvoiceFormat.Auto)]
    public void FormatDetector_tells_the_formats_apart(string content, InvoiceFormat expected)
        => Assert.Equal(expected, FormatDetector.Detect(Encoding.UTF8.GetBytes(content)));

    [Fact]
    public void Pdf_and_unknown_input_are_refused()
    {
        var ubl = TestFiles.Bytes("invoice.ubl.xml");

        // Asking the engine for PDF output fails, and the message points to UblToZugferd.Pdf.
        Assert.Contains("UblToZugferd.Pdf", Assert.Throws<NotSupportedException>(() => InvoiceConverter.Convert(ubl, InvoiceFormat.ZugferdPdf)).Message);
        // Reading PDF bytes also fails with the same pointer.
        Assert.Contains("UblToZugferd.Pdf", Assert.Throws<NotSupportedException>(() => InvoiceConverter.Read(Encoding.ASCII.GetBytes("%PDF-1.4"))).Message);
        // Unknown XML is refused with the same exception type; only the message is left unchecked.
        Assert.Throws<NotSupportedException>(() => InvoiceConverter.Read(Encoding.UTF8.GetBytes("<Order/>")));
    }
}
