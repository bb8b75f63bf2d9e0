/*
 * Pulls the invoice XML out of a PDF's embedded-files name tree and parses it into an
 * InvoiceDescriptor. Read opens the PDF in import mode and collects every attachment that
 * Attachments yields. It prefers one with a known ZUGFeRD, Factur-X or XRechnung file name, then
 * falls back to any .xml attachment. It throws InvalidDataException when neither exists.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using s2industries.ZUGFeRD;

namespace UblToZugferd.PdfA;

/// <summary>Reads the invoice XML embedded in a ZUGFeRD / Factur-X / XRechnung PDF.</summary>
public static class PdfInvoiceReader
{
    /// <summary>
    /// Compared case-insensitively; the list order sets no priority, since the first attachment in
    /// tree order that matches any name wins.
    /// </summary>
    private static readonly string[] KnownNames = ["factur-x.xml", "xrechnung.xml", "zugferd-invoice.xml"];

    /// <exception cref="InvalidDataException">The PDF holds no invoice XML.</exception>
    public static InvoiceDescriptor Read(byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        var attachments = Attachments(document).ToList();
        // With no match FirstOrDefault returns the default tuple, whose Data is null, so the ??
        // chain moves to the next choice.
        var xml = attachments.FirstOrDefault(a => KnownNames.Contains(a.Name, StringComparer.OrdinalIgnoreCase)).Data
            ?? attachments.FirstOrDefault(a => a.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).Data
            ?? throw new InvalidDataException("The PDF contains no embedded invoice XML (factur-x.xml, xrechnung.xml or another .xml attachment).");
        using var stream = new MemoryStream(xml);
        return InvoiceDescriptor.Load(stream);
    }

    /// <summary>The files named in the catalog's embedded-files tree.</summary>
    private static IEnumerable<(string Name, byte[] Data)> Attachments(PdfDocument document)
    {
        // Null when the catalog has no /Names or no /EmbeddedFiles entry; the loop then yields
        // nothing.
        var tree = document.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles");
        var pending = tree is null ? new Stack<PdfDictionary>() : new Stack<PdfDictionary>([tree]);
        // Walks the name tree with a stack instead of recursion, pushing each node's /Kids and
        // reading each node's /Names pairs.
        while (pending.TryPop(out var node))
        {
            foreach (var kid in node.Elements.GetArray("/Kids")?.Elements.OfType<PdfReference>() ?? [])
            {
                if (kid.Value is PdfDictionary child)
                {
                    pending.Push(child);
                }
            }
            var names = node.Elements.GetArray("/Names");
            // /Names holds key and file-spec pairs; the i + 1 bound skips a trailing key that has
            // no value.
            for (var i = 0; names is not null && i + 1 < names.Elements.Count; i += 2)
            {
                var spec = names.Elements.GetDictionary(i + 1);
                var file = spec?.Elements.GetDictionary("/EF")?.Elements.GetDictionary("/F");
                if (file?.Stream is { } content)
                {
                    // The file spec's /UF name wins when non-empty, else the tree key is used;
                    // UnfilteredValue gives the decoded stream bytes.
                    yield return (spec!.Elements.GetString("/UF") is { Length: > 0 } uf ? uf : names.Elements.GetString(i), content.UnfilteredValue);
                }
            }
        }
    }
}
