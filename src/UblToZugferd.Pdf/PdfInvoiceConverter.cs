using UblToZugferd.Engine.Formats;
using UblToZugferd.Pdf.Io;
using s2industries.ZUGFeRD;
using UblToZugferd.Engine.Io;
using UblToZugferd.PdfA;

namespace UblToZugferd.Pdf;

/// <summary>
/// Cross-format conversion where PDF/A-3 is a first-class format on either
/// side of the pipeline. <see cref="Convert"/> reads any supported format
/// (UBL XML, CII XML or a ZUGFeRD/Factur-X PDF/A-3 container) and writes any
/// supported format, including PDF/A-3.
/// </summary>
public static class PdfInvoiceConverter
{
    /// <summary>
    /// Reads an invoice of any supported format, including the embedded
    /// attachment of a PDF/A-3 or plain PDF container.
    /// </summary>
    public static InvoiceDescriptor Read(
        byte[] input,
        InvoiceFormat sourceFormat = InvoiceFormat.Auto)
    {
        // With Auto, FormatDetector picks the format from the bytes.
        var format = sourceFormat == InvoiceFormat.Auto
            ? FormatDetector.Detect(input)
            : sourceFormat;
        // Only ZugferdPdf goes through the PDF reader; every other format goes to the XML reader.
        return format == InvoiceFormat.ZugferdPdf
            ? PdfInvoiceReader.Read(input)
            : InvoiceReader.Read(input, format);
    }

    /// <summary>
    /// Writes a descriptor to the given target format (UBL, CII or PDF/A-3).
    /// </summary>
    public static byte[] Write(
        InvoiceDescriptor descriptor,
        InvoiceFormat target,
        ConversionOptions? options = null)
    {
        // Null options mean ConversionOptions.Default.
        options ??= ConversionOptions.Default;

        // Auto or any other value is not an output format and throws NotSupportedException.
        return target switch
        {
            InvoiceFormat.Ubl => InvoiceWriter.WriteUbl(descriptor, options.Version),
            InvoiceFormat.Cii => InvoiceWriter.WriteCii(descriptor, options.Profile, options.Version),
            InvoiceFormat.ZugferdPdf => PdfInvoiceWriter.WritePdf(descriptor, options),
            _ => throw new NotSupportedException($"'{target}' is not a valid output format."),
        };
    }

    /// <summary>
    /// Converts <paramref name="input" /> to the <paramref name="target" />
    /// format.
    /// </summary>
    public static byte[] Convert(
        byte[] input,
        InvoiceFormat target,
        InvoiceFormat sourceFormat = InvoiceFormat.Auto,
        ConversionOptions? options = null)
    {
        var descriptor = Read(input, sourceFormat);
        return Write(descriptor, target, options);
    }

    /// <summary>File-to-file convenience; creates the output directory.</summary>
    public static void ConvertFile(
        string inputPath,
        string outputPath,
        InvoiceFormat target,
        InvoiceFormat sourceFormat = InvoiceFormat.Auto,
        ConversionOptions? options = null)
    {
        // The whole conversion finishes before any directory or file is written, so a failed
        // conversion leaves nothing on disk.
        var output = Convert(File.ReadAllBytes(inputPath), target, sourceFormat, options);
        // GetFullPath lets a bare file name resolve against the current directory; the directory
        // is null for a root path, and then creation is skipped.
        var dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllBytes(outputPath, output);
    }

    /// <summary>
    /// Unknown targets get ".out" instead of throwing.
    /// </summary>
    public static string DefaultExtension(InvoiceFormat target) => target switch
    {
        InvoiceFormat.Ubl => ".ubl.xml",
        InvoiceFormat.Cii => ".cii.xml",
        InvoiceFormat.ZugferdPdf => ".pdf",
        _ => ".out",
    };
}
