// Plain stand-in for the unserved QuestPDF layout engine: the elements and their simple layout. A column stacks
// its items, a row gives constant items their width and shares the rest among relative items, a table is a grid,
// text wraps at its box's width; columns and tables hand their items to the page one by one, so an item that
// does not fit starts a new page.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>What a page is drawn with: the graphics, the page's text style and the page numbers.</summary>
internal sealed class LayoutContext(XGraphics graphics, TextStyle pageStyle)
{
    public XGraphics Graphics { get; set; } = graphics;
    public TextStyle PageStyle { get; } = pageStyle;
    public int PageNumber { get; set; } = 1;
    public int TotalPages { get; set; } = 1;
}

/// <summary>A part of the content that goes onto one page as a whole.</summary>
internal sealed record Slice(double Height, double GapBefore, Action<LayoutContext, double, double> Draw);

internal abstract class Element
{
    /// <summary>The size the element takes in a box of the given width (and height, where one is set).</summary>
    public abstract XSize Measure(LayoutContext context, double width, double height);

    public abstract void Draw(LayoutContext context, double x, double y, double width, double height);

    /// <summary>
    /// Every element that does not override this, text included, becomes a single slice and so
    /// moves to a new page whole, whereas QuestPDF can split a long text between pages line by
    /// line.
    /// </summary>
    public virtual IEnumerable<Slice> Slices(LayoutContext context, double width)
    {
        var height = Measure(context, width, double.PositiveInfinity).Height;
        yield return new Slice(height, 0, (c, x, y) => Draw(c, x, y, width, height));
    }

    /// <summary>
    /// Only the first six hex digits after an optional '#' are read, as red, green and blue,
    /// whereas QuestPDF also accepts colour strings with an alpha part, which this stub would read
    /// as the wrong channels.
    /// </summary>
    protected static XColor Color(string hex)
    {
        var value = hex.TrimStart('#');
        return XColor.FromArgb(Convert.ToInt32(value[..2], 16), Convert.ToInt32(value[2..4], 16), Convert.ToInt32(value[4..6], 16));
    }
}

/// <summary>The slot behind <see cref="IContainer"/>: it holds at most one element.</summary>
internal class Container : Element, IContainer
{
    public Element? Child { get; set; }

    /// <summary>
    /// A second Fill on the same slot silently replaces the first element, whereas QuestPDF throws
    /// when a single-child container is given another child.
    /// </summary>
    public T Fill<T>(T element) where T : Element
    {
        Child = element;
        return element;
    }

    public override XSize Measure(LayoutContext context, double width, double height) => Child?.Measure(context, width, height) ?? new XSize(0, 0);

    public override void Draw(LayoutContext context, double x, double y, double width, double height) => Child?.Draw(context, x, y, width, height);

    public override IEnumerable<Slice> Slices(LayoutContext context, double width) => Child?.Slices(context, width) ?? [];
}

/// <summary>A decoration around one inner slot.</summary>
internal abstract class Decorator : Element
{
    public Container Inner { get; } = new();
}

internal sealed class Background(string color) : Decorator
{
    public override XSize Measure(LayoutContext context, double width, double height) => Inner.Measure(context, width, height);

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
    {
        context.Graphics.DrawRectangle(new XSolidBrush(Color(color)), x, y, width, height);
        Inner.Draw(context, x, y, width, height);
    }
}

internal sealed class Padding(double left, double top, double right, double bottom) : Decorator
{
    public override XSize Measure(LayoutContext context, double width, double height)
    {
        var inner = Inner.Measure(context, Math.Max(0, width - left - right), height - top - bottom);
        return new XSize(inner.Width + left + right, inner.Height + top + bottom);
    }

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
        => Inner.Draw(context, x + left, y + top, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom));
}

internal sealed class Align(bool right) : Decorator
{
    public override XSize Measure(LayoutContext context, double width, double height) => Inner.Measure(context, width, height);

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
    {
        var inner = Math.Min(width, Inner.Measure(context, width, height).Width);
        Inner.Draw(context, right ? x + width - inner : x, y, inner, height);
    }
}

internal sealed class Constrained(double? fixedWidth, double? fixedHeight) : Decorator
{
    public override XSize Measure(LayoutContext context, double width, double height)
    {
        var w = Math.Min(width, fixedWidth ?? width);
        var inner = Inner.Measure(context, w, fixedHeight ?? height);
        return new XSize(fixedWidth is null ? inner.Width : w, fixedHeight ?? inner.Height);
    }

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
        => Inner.Draw(context, x, y, Math.Min(width, fixedWidth ?? width), fixedHeight ?? height);
}

internal sealed class Line(double thickness) : Element
{
    public string Stroke { get; set; } = "#000000";

    public override XSize Measure(LayoutContext context, double width, double height) => new(width, thickness);

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
        => context.Graphics.DrawLine(new XPen(Color(Stroke), thickness), x, y + thickness / 2, x + width, y + thickness / 2);
}

internal sealed class ImageElement(byte[] data) : Element
{
    private XImage? _image;

    private XImage Image => _image ??= Load(data);

    private static XImage Load(byte[] data)
    {
        try
        {
            return XImage.FromStream(new MemoryStream(data));
        }
        catch (InvalidOperationException) when (data is [0x89, (byte)'P', (byte)'N', (byte)'G', ..])
        {
            return XImage.FromStream(new MemoryStream(PngToBitmap.Convert(data)));
        }
    }

    public override XSize Measure(LayoutContext context, double width, double height)
    {
        var scale = double.IsInfinity(height)
            ? width / Image.PointWidth
            : Math.Min(width / Image.PointWidth, height / Image.PointHeight);
        return new XSize(Image.PointWidth * scale, Image.PointHeight * scale);
    }

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
    {
        var size = Measure(context, width, height);
        context.Graphics.DrawImage(Image, x, y, size.Width, size.Height);
    }
}

internal enum SpanKind { Text, PageNumber, TotalPages }

internal sealed class Span(SpanKind kind, string text)
{
    public TextStyle Style { get; set; } = TextStyle.Default;

    public string TextFor(LayoutContext context) => kind switch
    {
        SpanKind.PageNumber => context.PageNumber.ToString(),
        SpanKind.TotalPages => context.TotalPages.ToString(),
        _ => text,
    };
}

internal sealed partial class TextElement : Element
{
    public List<Span> Spans { get; } = [];
    public TextStyle Style { get; set; } = TextStyle.Default;

    private sealed record Word(string Text, XFont Font, XBrush Brush, double Width);

    private List<(List<Word> Words, double Width, double Height)> Lines(LayoutContext context, double width)
    {
        var lines = new List<(List<Word> Words, double Width, double Height)>();
        var current = new List<Word>();
        double lineWidth = 0, lineHeight = 0;
        foreach (var span in Spans)
        {
            var style = context.PageStyle.Merge(Style).Merge(span.Style);
            var font = new XFont(style.Family ?? "Lato", style.Size ?? 12,
                (style.IsBold == true ? XFontStyleEx.Bold : 0) | (style.IsItalic == true ? XFontStyleEx.Italic : 0));
            var brush = new XSolidBrush(Color(style.Color ?? "#000000"));
            foreach (var token in WordBreaks().Split(span.TextFor(context)).Where(t => t.Length > 0))
            {
                if (token == "\n")
                {
                    lines.Add((current, lineWidth, Math.Max(lineHeight, font.GetHeight())));
                    (current, lineWidth, lineHeight) = ([], 0, 0);
                    continue;
                }
                var tokenWidth = context.Graphics.MeasureString(token, font).Width;
                if (current.Count > 0 && lineWidth + tokenWidth > width + 0.01 && !string.IsNullOrWhiteSpace(token))
                {
                    lines.Add((current, lineWidth, lineHeight));
                    (current, lineWidth, lineHeight) = ([], 0, 0);
                }
                current.Add(new Word(token, font, brush, tokenWidth));
                lineWidth += tokenWidth;
                lineHeight = Math.Max(lineHeight, font.GetHeight());
            }
        }
        if (current.Count > 0)
        {
            lines.Add((current, lineWidth, lineHeight));
        }
        return lines;
    }

    public override XSize Measure(LayoutContext context, double width, double height)
    {
        var lines = Lines(context, width);
        return new XSize(lines.Count == 0 ? 0 : Math.Min(width, lines.Max(l => l.Width)), lines.Sum(l => l.Height));
    }

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
    {
        foreach (var (words, _, lineHeight) in Lines(context, width))
        {
            var left = x;
            foreach (var word in words)
            {
                context.Graphics.DrawString(word.Text, word.Font, word.Brush, left, y, XStringFormats.TopLeft);
                left += word.Width;
            }
            y += lineHeight;
        }
    }

    [GeneratedRegex(@"(\n)|(?<=\s)")]
    private static partial Regex WordBreaks();
}

internal sealed class ColumnElement : Element
{
    public List<Container> Items { get; } = [];
    public double Spacing { get; set; }

    public override XSize Measure(LayoutContext context, double width, double height)
    {
        var sizes = Items.Select(item => item.Measure(context, width, double.PositiveInfinity)).ToList();
        return new XSize(sizes.Count == 0 ? 0 : sizes.Max(s => s.Width), sizes.Sum(s => s.Height) + Spacing * Math.Max(0, sizes.Count - 1));
    }

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
    {
        foreach (var item in Items)
        {
            var itemHeight = item.Measure(context, width, double.PositiveInfinity).Height;
            item.Draw(context, x, y, width, itemHeight);
            y += itemHeight + Spacing;
        }
    }

    public override IEnumerable<Slice> Slices(LayoutContext context, double width)
        => Items.SelectMany((item, index) => item.Slices(context, width)
            .Select((slice, part) => index > 0 && part == 0 ? slice with { GapBefore = slice.GapBefore + Spacing } : slice));
}

internal sealed class RowElement : Element
{
    public List<(Container Item, double? Constant, double Relative)> Items { get; } = [];
    public double Spacing { get; set; }

    private double[] Widths(double width)
    {
        var free = width - Items.Sum(i => i.Constant ?? 0) - Spacing * Math.Max(0, Items.Count - 1);
        var relative = Items.Where(i => i.Constant is null).Sum(i => i.Relative);
        return Items.Select(i => i.Constant ?? (relative > 0 ? Math.Max(0, free) * i.Relative / relative : 0)).ToArray();
    }

    public override XSize Measure(LayoutContext context, double width, double height)
    {
        var widths = Widths(width);
        return new XSize(width, Items.Select((i, n) => i.Item.Measure(context, widths[n], double.PositiveInfinity).Height).DefaultIfEmpty(0).Max());
    }

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
    {
        var widths = Widths(width);
        for (var n = 0; n < Items.Count; n++)
        {
            Items[n].Item.Draw(context, x, y, widths[n], height);
            x += widths[n] + Spacing;
        }
    }
}

internal class TableCell : Container
{
    public int Span { get; set; } = 1;
}

internal sealed class TableElement : Element
{
    public List<(double? Constant, double Relative)> Columns { get; } = [];
    public List<TableCell> HeaderCells { get; } = [];
    public List<TableCell> Cells { get; } = [];

    private double[] Widths(double width)
    {
        var free = width - Columns.Sum(c => c.Constant ?? 0);
        var relative = Columns.Where(c => c.Constant is null).Sum(c => c.Relative);
        return Columns.Select(c => c.Constant ?? (relative > 0 ? Math.Max(0, free) * c.Relative / relative : 0)).ToArray();
    }

    /// <summary>The cells in rows, filling the columns from left to right.</summary>
    private List<List<(TableCell Cell, double X, double Width)>> Rows(List<TableCell> cells, double width)
    {
        var widths = Widths(width);
        var rows = new List<List<(TableCell, double, double)>>();
        var column = widths.Length;
        foreach (var cell in cells)
        {
            if (column + cell.Span > widths.Length)
            {
                rows.Add([]);
                column = 0;
            }
            var span = Math.Min(cell.Span, widths.Length - column);
            rows[^1].Add((cell, widths.Take(column).Sum(), widths.Skip(column).Take(span).Sum()));
            column += span;
        }
        return rows;
    }

    private Slice RowSlice(LayoutContext context, List<(TableCell Cell, double X, double Width)> row)
    {
        var height = row.Max(c => c.Cell.Measure(context, c.Width, double.PositiveInfinity).Height);
        return new Slice(height, 0, (ctx, x, y) => row.ForEach(c => c.Cell.Draw(ctx, x + c.X, y, c.Width, height)));
    }

    /// <summary>
    /// Header rows are laid out once, ahead of the body rows, so they appear only where the table
    /// starts, whereas QuestPDF repeats a table's header on every page the table spans.
    /// </summary>
    public override IEnumerable<Slice> Slices(LayoutContext context, double width)
        => Rows(HeaderCells, width).Concat(Rows(Cells, width)).Select(row => RowSlice(context, row)).ToList();

    public override XSize Measure(LayoutContext context, double width, double height)
        => new(width, Slices(context, width).Sum(s => s.Height));

    public override void Draw(LayoutContext context, double x, double y, double width, double height)
    {
        foreach (var slice in Slices(context, width))
        {
            slice.Draw(context, x, y);
            y += slice.Height;
        }
    }
}
