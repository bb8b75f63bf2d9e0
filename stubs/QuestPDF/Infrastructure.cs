// Plain stand-in for the unserved QuestPDF layout engine: the settings, units, styles and slots its callers use.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>
    /// Nothing reads License, so a document is generated whether or not one is set, whereas
    /// QuestPDF throws at generation when no licence type is configured.
    /// </summary>
    public static class Settings
    {
        /// <summary>Only stored: this stand-in has no licence terms of its own.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Professional }

    /// <summary>
    /// Only points and millimetres exist here, whereas QuestPDF's Unit also offers others, such as
    /// centimetres and inches.
    /// </summary>
    public enum Unit { Point, Millimetre }

    /// <summary>A slot that takes one element; the fluent methods fill it.</summary>
    public interface IContainer;

    public interface IDocumentContainer;

    /// <summary>A text style; unset values come from the enclosing style.</summary>
    public sealed record TextStyle
    {
        internal static TextStyle Default { get; } = new();

        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }
        internal float? Spacing { get; init; }

        /// <summary>This style with the values of <paramref name="over"/> on top.</summary>
        internal TextStyle Merge(TextStyle? over) => over is null ? this : new TextStyle
        {
            Family = over.Family ?? Family,
            Size = over.Size ?? Size,
            Color = over.Color ?? Color,
            IsBold = over.IsBold ?? IsBold,
            IsItalic = over.IsItalic ?? IsItalic,
            Spacing = over.Spacing ?? Spacing,
        };
    }

    internal static class Units
    {
        public static float ToPoints(float value, Unit unit) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.28f, 841.89f);
    }
}

namespace QuestPDF.Fluent
{
    using QuestPDF.Helpers;

    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginPoints { get; private set; }
        internal TextStyle Style { get; private set; } = TextStyle.Default;
        internal Container ContentSlot { get; } = new();
        internal Container FooterSlot { get; } = new();

        public void Size(PageSize size) => PageSize = size;

        public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = Units.ToPoints(value, unit);

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(TextStyle.Default);

        public IContainer Content() => ContentSlot;

        public IContainer Footer() => FooterSlot;
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
        public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
        public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
        public static TextStyle Bold(this TextStyle style) => style with { IsBold = true };
        public static TextStyle Italic(this TextStyle style) => style with { IsItalic = true };
    }
}
