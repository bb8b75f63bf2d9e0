/*
 * Renders an invoice descriptor to PDF with the chosen theme and template, then embeds the same
 * descriptor using the requested profile and version.
 */
using s2industries.ZUGFeRD;
using UblToZugferd.PdfA;

namespace UblToZugferd.Pdf.Io;

public static class PdfInvoiceWriter
{
    public static byte[] WritePdf(InvoiceDescriptor descriptor, ConversionOptions options)
    {
        var baseBytes = QuestPdfInvoiceRenderer.Render(descriptor, options.Theme, options.Template);
        // Embedding works on the rendered bytes, so rendering has to come first.
        return PdfInvoiceEmbedder.EmbedDescriptor(
            baseBytes,
            descriptor,
            new EmbedOptions { Profile = options.Profile, Version = options.Version });
    }
}
