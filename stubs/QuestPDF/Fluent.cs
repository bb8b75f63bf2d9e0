// Plain stand-in for the unserved QuestPDF layout engine: the fluent calls of its callers, each filling a slot.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class TextSpanDescriptor
{
    private readonly Span _span;

    internal TextSpanDescriptor(Span span) => _span = span;

    private TextSpanDescriptor With(Func<TextStyle, TextStyle> change)
    {
        _span.Style = change(_span.Style);
        return this;
    }

    public TextSpanDescriptor FontSize(float size) => With(s => s.FontSize(size));
    public TextSpanDescriptor FontColor(string color) => With(s => s.FontColor(color));
    public TextSpanDescriptor Bold() => With(s => s.Bold());
    public TextSpanDescriptor Italic() => With(s => s.Italic());
    /// <summary>
    /// The value is only stored, because the text layout never reads Spacing, so letter spacing has
    /// no effect here, unlike QuestPDF.
    /// </summary>
    public TextSpanDescriptor LetterSpacing(float spacing) => With(s => s with { Spacing = spacing });
}

public sealed class TextDescriptor
{
    internal TextElement Element { get; } = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Element.Style = style(TextStyle.Default);

    public TextSpanDescriptor Span(string text) => Add(SpanKind.Text, text);
    public TextSpanDescriptor CurrentPageNumber() => Add(SpanKind.PageNumber, string.Empty);
    public TextSpanDescriptor TotalPages() => Add(SpanKind.TotalPages, string.Empty);

    private TextSpanDescriptor Add(SpanKind kind, string text)
    {
        var span = new Span(kind, text);
        Element.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

/// <summary>
/// Both fit calls return without changing anything, so inside a column, where the height is
/// unbounded, an image always scales to the full width, whereas QuestPDF's FitHeight would size it
/// by the available height.
/// </summary>
public sealed class ImageDescriptor
{
    internal ImageDescriptor()
    {
    }

    // Every image keeps its aspect ratio and fits the box it is given.
    public ImageDescriptor FitHeight() => this;
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    private readonly Line _line;

    internal LineDescriptor(Line line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.Stroke = color;
        return this;
    }
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Element { get; } = new();

    public void Spacing(float value) => Element.Spacing = value;

    public IContainer Item()
    {
        var item = new Container();
        Element.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal RowElement Element { get; } = new();

    public void Spacing(float value) => Element.Spacing = value;

    public IContainer RelativeItem(float size = 1) => Add(null, size);

    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(Units.ToPoints(size, unit), 0);

    private Container Add(double? constant, double relative)
    {
        var item = new Container();
        Element.Items.Add((item, constant, relative));
        return item;
    }
}

public interface ITableCellContainer : IContainer;

internal sealed class TableCellSlot : TableCell, ITableCellContainer;

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;

    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

    public void ConstantColumn(float width) => _table.Columns.Add((width, 0));

    public void RelativeColumn(float size = 1) => _table.Columns.Add((null, size));
}

public sealed class TableCellDescriptor
{
    private readonly List<TableCell> _cells;

    internal TableCellDescriptor(List<TableCell> cells) => _cells = cells;

    public ITableCellContainer Cell()
    {
        var cell = new TableCellSlot();
        _cells.Add(cell);
        return cell;
    }
}

public sealed class TableDescriptor
{
    internal TableElement Element { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Element));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.HeaderCells));

    public ITableCellContainer Cell() => new TableCellDescriptor(Element.Cells).Cell();
}

public static class ContainerExtensions
{
    private static Container Slot(IContainer container) => (Container)container;

    private static IContainer Decorate(IContainer container, Decorator decorator) => Slot(container).Fill(decorator).Inner;

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static IContainer Background(this IContainer container, string color) => Decorate(container, new Background(color));

    public static IContainer Padding(this IContainer container, float value) => Decorate(container, new Padding(value, value, value, value));

    public static IContainer PaddingTop(this IContainer container, float value) => Decorate(container, new Padding(0, value, 0, 0));

    public static IContainer PaddingVertical(this IContainer container, float value) => Decorate(container, new Padding(0, value, 0, value));

    public static IContainer PaddingHorizontal(this IContainer container, float value) => Decorate(container, new Padding(value, 0, value, 0));

    public static IContainer AlignRight(this IContainer container) => Decorate(container, new Align(right: true));

    public static IContainer AlignLeft(this IContainer container) => Decorate(container, new Align(right: false));

    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point)
        => Decorate(container, new Constrained(Units.ToPoints(value, unit), null));

    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point)
        => Decorate(container, new Constrained(null, Units.ToPoints(value, unit)));

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
    {
        ((TableCell)cell).Span = (int)columns;
        return cell;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Slot(container).Fill(descriptor.Element);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Slot(container).Fill(descriptor.Element);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Slot(container).Fill(descriptor.Element);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        Slot(container).Fill(descriptor.Element);
        return descriptor.Span(text ?? string.Empty);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Slot(container).Fill(descriptor.Element);
    }

    public static ImageDescriptor Image(this IContainer container, string path) => container.Image(File.ReadAllBytes(path));

    public static ImageDescriptor Image(this IContainer container, byte[] data)
    {
        Slot(container).Fill(new ImageElement(data));
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
        => new(Slot(container).Fill(new Line(thickness)));
}
