// Plain stand-in for the unserved QuestPDF layout engine: a document of pages, paginated and drawn with PDFsharp
// through a font resolver that maps every family to DejaVu Sans as Debian's fonts-dejavu-core installs it.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = [];

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document._pages));
        return document;
    }

    public byte[] GeneratePdf()
    {
        DejaVuFontResolver.Register();
        using var scratch = new PdfDocument();
        using var measure = XGraphics.FromPdfPage(scratch.AddPage());

        // Paginate first, so that every page knows the page count when it is drawn.
        var pages = new List<(PageDescriptor Page, LayoutContext Context, double Width, double Footer, List<(Slice Slice, double Y)> Slices)>();
        foreach (var page in _pages)
        {
            var context = new LayoutContext(measure, page.Style);
            var width = page.PageSize.Width - 2 * page.MarginPoints;
            var footer = page.FooterSlot.Measure(context, width, double.PositiveInfinity).Height;
            var bottom = page.PageSize.Height - page.MarginPoints - footer;
            var current = new List<(Slice, double)>();
            double y = page.MarginPoints;
            foreach (var slice in page.ContentSlot.Slices(context, width))
            {
                var top = current.Count == 0 ? y : y + slice.GapBefore;
                // The first slice on a page is placed even when it is taller than the room above
                // the footer, so it runs past the footer or the page edge, whereas QuestPDF stops
                // with a layout exception when content can never fit.
                if (current.Count > 0 && top + slice.Height > bottom)
                {
                    pages.Add((page, context, width, footer, current));
                    (current, top) = ([], page.MarginPoints);
                }
                current.Add((slice, top));
                y = top + slice.Height;
            }
            pages.Add((page, context, width, footer, current));
        }

        using var document = new PdfDocument();
        for (var n = 0; n < pages.Count; n++)
        {
            var (page, context, width, footer, slices) = pages[n];
            var pdfPage = document.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            context.Graphics = graphics;
            context.PageNumber = n + 1;
            context.TotalPages = pages.Count;
            foreach (var (slice, y) in slices)
            {
                slice.Draw(context, page.MarginPoints, y);
            }
            page.FooterSlot.Draw(context, page.MarginPoints, page.PageSize.Height - page.MarginPoints - footer, width, footer);
        }
        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }
}

internal sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = pages;
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page);
    }
}

/// <summary>Maps every font family to DejaVu Sans (regular, bold, oblique, bold oblique).</summary>
internal sealed class DejaVuFontResolver : IFontResolver
{
    private const string Folder = "/usr/share/fonts/truetype/dejavu/";
    private static readonly object Gate = new();

    public static void Register()
    {
        lock (Gate)
        {
            GlobalFontSettings.FontResolver ??= new DejaVuFontResolver();
        }
    }

    /// <summary>
    /// The family name is never read, so a FontFamily set on any style changes nothing on the page,
    /// unlike QuestPDF, which draws the requested family.
    /// </summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        => new("DejaVuSans" + (bold, italic) switch
        {
            (true, true) => "-BoldOblique",
            (true, false) => "-Bold",
            (false, true) => "-Oblique",
            _ => string.Empty,
        });

    public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Folder, faceName + ".ttf"));
}
