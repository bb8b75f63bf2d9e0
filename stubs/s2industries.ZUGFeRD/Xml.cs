// Replaces the unserved ZUGFeRD-csharp package (s2industries.ZUGFeRD): XML helpers shared by the CII and UBL formats.
using System.Globalization;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

internal static class Xml
{
    /// <summary>An element with text, or null when there is no text (unset values are left out).</summary>
    public static XElement? Text(XName name, string? value, params XAttribute?[] attributes)
        => string.IsNullOrWhiteSpace(value) ? null : new XElement(name, attributes, value);

    /// <summary>An element holding the given children, or null when none of them is set.</summary>
    public static XElement? Group(XName name, params object?[] content)
        => content.Any(c => c is not null) ? new XElement(name, content) : null;

    public static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    public static string? Amount(decimal? value) => value is { } v ? Amount(v) : null;

    public static string Number(decimal value) => value.ToString("0.00##", CultureInfo.InvariantCulture);

    public static string? Number(decimal? value) => value is { } v ? Number(v) : null;

    public static decimal? Decimal(XElement? element)
        => decimal.TryParse(element?.Value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

    public static string? Value(XElement? element) => string.IsNullOrWhiteSpace(element?.Value) ? null : element.Value.Trim();

    public static DateTime? Date(string? text, string format)
        => DateTime.TryParseExact(text?.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;

    /// <summary>The first descendant path below an element, following local names.</summary>
    public static XElement? At(XElement? element, params string[] path)
    {
        foreach (var name in path)
        {
            element = element?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        }
        return element;
    }

    public static IEnumerable<XElement> All(XElement? element, string name)
        => element?.Elements().Where(e => e.Name.LocalName == name) ?? [];
}
