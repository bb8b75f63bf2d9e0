using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using s2industries.ZUGFeRD;

namespace UblToZugferd.Pdf;

/// <summary>
/// Renders a <see cref="InvoiceDescriptor"/> into a PDF using QuestPDF. The
/// resulting bytes are a plain PDF — they still need to be handed to a
/// PDF/A-3 emitter (or the <see cref="PdfInvoiceWriter"/> pipeline) before
/// embedding the ZUGFeRD XML.
/// </summary>
public static class QuestPdfInvoiceRenderer
{
    /// <summary>
    /// QuestPDF will not generate a document until a licence type is set; the static constructor
    /// sets it before the first Render.
    /// </summary>
    static QuestPdfInvoiceRenderer()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    public static byte[] Render(
        InvoiceDescriptor descriptor,
        InvoiceTheme? theme = null,
        IInvoiceTemplate? template = null)
    {
        // Null arguments use the default theme and StandardInvoiceTemplate.
        theme ??= InvoiceTheme.Default;
        template ??= new StandardInvoiceTemplate();

        var model = InvoiceViewModelFactory.Create(descriptor);

        var document = Document.Create(container => template.Compose(container, model, theme));
        return document.GeneratePdf();
    }
}
