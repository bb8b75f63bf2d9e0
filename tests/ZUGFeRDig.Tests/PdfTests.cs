/*
 * Tests the PDF layer: rendering invoices with QuestPdfInvoiceRenderer, embedding the invoice XML
 * as a ZUGFeRD/Factur-X attachment, reading it back, and theming. The helpers inspect PDFs from
 * three sides. PdfPig extracts the visible words and images, a Latin-1 view of the raw bytes lets
 * tests search for attachment and XMP markers, and ZXing decodes the payment QR code. Conversions
 * run both in memory and through files on disk in a fresh temporary folder.
 */
using System.Text;
using s2industries.ZUGFeRD;
using UblToZugferd.Engine;
using UblToZugferd.Engine.Formats;
using UblToZugferd.Pdf;
using UblToZugferd.PdfA;
using UglyToad.PdfPig;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace ZUGFeRDig.Tests;

public sealed class PdfTests
{
    /// <summary>
    /// Words on a page are joined by spaces and pages by newlines, so a multi-word expectation such
    /// as "277.80 EUR" matches only when PdfPig returns those words next to each other.
    /// </summary>
    internal static string PdfText(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return string.Join("\n", document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(w => w.Text))));
    }

    /// <summary>
    /// Counts images across all pages; the tests use it to tell whether the payment QR code was
    /// drawn.
    /// </summary>
    private static int ImageCount(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPages().Sum(page => page.GetImages().Count());
    }

    /// <summary>Reads the payment QR code as a banking app does: its bytes as UTF-8, which the EPC header's "1" declares.</summary>
    private static string QrText(byte[] pdf)
    {
        // Single() makes the helper fail unless the document has exactly one image.
        using var document = PdfDocument.Open(pdf);
        var image = document.GetPages().SelectMany(page => page.GetImages()).Single();
        // The image's raw sample bytes are handed to ZXing as RGB24, one byte per channel, sized
        // by the image's sample width and height.
        Assert.True(image.TryGetBytesAsMemory(out var rgb));
        var source = new RGBLuminanceSource(rgb.ToArray(), image.WidthInSamples, image.HeightInSamples, RGBLuminanceSource.BitmapFormat.RGB24);
        // Without forcing UTF-8, umlauts in the payee name would not decode as the assertion on
        // the QR lines expects.
        var hints = new Dictionary<DecodeHintType, object> { [DecodeHintType.CHARACTER_SET] = "UTF-8" };
        return new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source)), hints).Text;
    }

    [Fact]
    public void Ubl_becomes_a_zugferd_pdf_that_shows_and_embeds_the_invoice()
    {
        var pdf = PdfInvoiceConverter.Convert(TestFiles.Bytes("invoice.ubl.xml"), InvoiceFormat.ZugferdPdf);

        // The generated output must itself be recognised as a ZUGFeRD PDF by the engine's
        // detector.
        Assert.Equal(InvoiceFormat.ZugferdPdf, FormatDetector.Detect(pdf));
        var text = PdfText(pdf);
        foreach (var expected in new[] { "UBL-2026-001", "Muster Werkstatt GmbH", "Kunde AG", "Service hour", "Handbook", "Amount due", "277.80 EUR" })
        {
            Assert.Contains(expected, text);
        }
        // Latin-1 maps each byte to one character, so ASCII markers in the uncompressed parts of
        // the file can be found by plain string search.
        var raw = Encoding.Latin1.GetString(pdf);
        // These markers check four things: the attachment is marked as the Alternative form, the
        // file is named factur-x.xml, the XMP declares PDF/A-3, and the conformance level matches
        // the default Basic profile.
        Assert.Contains("/AFRelationship/Alternative", raw);
        Assert.Contains("(factur-x.xml)", raw);
        Assert.Contains("<pdfaid:part>3</pdfaid:part>", raw);
        Assert.Contains("<fx:ConformanceLevel>BASIC</fx:ConformanceLevel>", raw);
        // The one image is the QR code, drawn because the UBL sample is in euros and has an IBAN.
        Assert.Equal(1, ImageCount(pdf));
    }

    [Fact]
    public void A_zugferd_pdf_is_read_back_to_cii_and_ubl_with_the_same_figures()
    {
        var folder = TestFiles.NewTempFolder();
        var pdfPath = Path.Combine(folder, "invoice.pdf");
        // The first call renders CII into a PDF file. The second takes that PDF as input and
        // writes UBL into a new file.
        PdfInvoiceConverter.ConvertFile(TestFiles.Data("invoice.cii.xml"), pdfPath, InvoiceFormat.ZugferdPdf);
        PdfInvoiceConverter.ConvertFile(pdfPath, Path.Combine(folder, "back.xml"), InvoiceFormat.Ubl);

        var back = InvoiceConverter.Read(File.ReadAllBytes(Path.Combine(folder, "back.xml")));
        // The same PDF is also converted to CII in memory, so both output paths are compared
        // below.
        var fromCii = InvoiceConverter.Read(PdfInvoiceConverter.Convert(File.ReadAllBytes(pdfPath), InvoiceFormat.Cii));

        foreach (var descriptor in new[] { back, fromCii })
        {
            Assert.Equal("CII-2026-007", descriptor.InvoiceNo);
            // Figures of the CII sample: 100.00 net plus 19.00 VAT makes 119.00 grand total and
            // amount due.
            Assert.Equal((100.00m, 19.00m, 119.00m, 119.00m),
                (descriptor.LineTotalAmount, descriptor.TaxTotalAmount, descriptor.GrandTotalAmount, descriptor.DuePayableAmount));
        }
    }

    [Fact]
    public void A_pdf_without_an_embedded_invoice_is_refused()
    {
        // Rendering alone yields a PDF with no attachment, which Read must refuse.
        var plain = QuestPdfInvoiceRenderer.Render(InvoiceConverter.Read(TestFiles.Bytes("invoice.cii.xml")));

        var error = Assert.Throws<InvalidDataException>(() => PdfInvoiceConverter.Read(plain));
        Assert.Contains("no embedded invoice XML", error.Message);
    }

    [Fact]
    public void EmbedXml_names_the_attachment_and_level_after_the_profile()
    {
        var descriptor = InvoiceConverter.Read(TestFiles.Bytes("invoice.cii.xml"));
        // With the XRechnung profile, the attachment name and the conformance level follow the
        // profile, and the reader still finds the invoice.
        var pdf = PdfInvoiceEmbedder.EmbedDescriptor(QuestPdfInvoiceRenderer.Render(descriptor), descriptor,
            new EmbedOptions { Profile = Profile.XRechnung });

        var raw = Encoding.Latin1.GetString(pdf);
        Assert.Contains("(xrechnung.xml)", raw);
        Assert.Contains("<fx:ConformanceLevel>XRECHNUNG</fx:ConformanceLevel>", raw);
        Assert.Equal("CII-2026-007", PdfInvoiceReader.Read(pdf).InvoiceNo);
    }

    [Fact]
    public void The_theme_sets_labels_and_culture_and_the_qr_code_needs_euros_and_an_iban()
    {
        var descriptor = InvoiceConverter.Read(TestFiles.Bytes("invoice.ubl.xml"));
        // An umlaut and an ampersand in the seller name test that the QR payload keeps them intact
        // as UTF-8.
        descriptor.Seller.Name = "Müller & Söhne GmbH";
        // The de-DE culture gives 277,80 with a decimal comma and dates as 02.11.2026. The invoice
        // label is shown in capitals, so "Rechnung" appears as RECHNUNG.
        var theme = new InvoiceTheme { Culture = "de-DE", Labels = { ["invoice"] = "Rechnung", ["amount_due"] = "Zahlbetrag" } };

        var german = QuestPdfInvoiceRenderer.Render(descriptor, theme);

        var text = PdfText(german);
        Assert.Contains("RECHNUNG", text);
        Assert.Contains("Zahlbetrag", text);
        Assert.Contains("277,80 EUR", text);
        Assert.Contains("02.11.2026", text);
        Assert.Equal(1, ImageCount(german));
        // The first eight QR lines hold the EPC fields in order: the BCD tag, version 002,
        // character set 1, SCT, BIC, payee name, IBAN, and the amount prefixed with EUR.
        Assert.Equal(["BCD", "002", "1", "SCT", "BYLADEM1001", "Müller & Söhne GmbH", "DE02120300000000202051", "EUR277.80"], QrText(german).Split('\n')[..8]);

        // A credit note changes the title. Switching to Swiss francs suppresses the QR code.
        descriptor.Type = InvoiceType.CreditNote;
        descriptor.Currency = CurrencyCodes.CHF;
        var credit = QuestPdfInvoiceRenderer.Render(descriptor);
        Assert.Contains("CREDIT NOTE", PdfText(credit));
        Assert.Equal(0, ImageCount(credit));

        // Back in euros but with no bank account, there is still no QR code, so both conditions
        // are needed.
        descriptor.Currency = CurrencyCodes.EUR;
        descriptor.CreditorBankAccounts.Clear();
        Assert.Equal(0, ImageCount(QuestPdfInvoiceRenderer.Render(descriptor)));
    }

    [Fact]
    public void A_theme_file_keeps_defaults_for_missing_keys_and_survives_a_round_trip()
    {
        var path = Path.Combine(TestFiles.NewTempFolder(), "theme.json");
        // The theme file sets only two values, to show how missing keys are filled.
        File.WriteAllText(path, """{ "brandColor": "#112233", "labels": { "invoice": "Facture" } }""");

        var theme = InvoiceTheme.Load(path);

        Assert.Equal("#112233", theme.BrandColor);
        Assert.Equal("Facture", theme.Label("invoice"));
        // A label missing from the file falls back to the default English text. Unset properties
        // keep their defaults, such as the 9-point base font size.
        Assert.Equal("Amount due", theme.Label("amount_due"));
        Assert.Equal(InvoiceTheme.Default.AccentColor, theme.AccentColor);
        Assert.Equal(9f, theme.BaseFontSize);

        // Two settings are changed from their defaults before serialising. Comparing the JSON
        // strings then checks that every serialised setting survives Parse.
        theme.ZebraStripes = false;
        theme.EarlyPaymentDiscountDeadline = new DateTime(2026, 12, 20);
        var copy = InvoiceTheme.Parse(theme.ToJson());
        Assert.Equal(theme.ToJson(), copy.ToJson());
        Assert.False(copy.ZebraStripes);
    }
}
