using UblToZugferd.Engine.Formats;
using UblToZugferd.Pdf;

namespace ZugferdApp.Zugferd;

/// <summary>
/// Reads the structured invoice back out of a PDF produced by this application.
/// </summary>
public static class EmbeddedXmlExtractor
{
    /// <summary>
    /// Extracts the embedded invoice and writes it as XML.
    /// </summary>
    /// <exception cref="ArgumentException">A path is missing.</exception>
    /// <exception cref="IOException">The XML output file was not written.</exception>
    public static void ExtractToFile(string pdfPath, string xmlPath)
    {
        // Both paths are checked before conversion, so a bad call starts no file work.
        if (string.IsNullOrWhiteSpace(pdfPath))
        {
            throw new ArgumentException("A PDF path is required.", nameof(pdfPath));
        }
        if (string.IsNullOrWhiteSpace(xmlPath))
        {
            throw new ArgumentException("An XML output path is required.", nameof(xmlPath));
        }
        PdfInvoiceConverter.ConvertFile(
            pdfPath, xmlPath, InvoiceFormat.Ubl, InvoiceFormat.ZugferdPdf, null);
        // A conversion that writes nothing, or a zero-length file, becomes an IOException, so an
        // empty result never passes as success.
        if (!File.Exists(xmlPath) || new FileInfo(xmlPath).Length == 0)
        {
            throw new IOException($"The XML output file was not created correctly: {xmlPath}");
        }
    }
}
