using System.Text.Json.Serialization;

namespace UblToZugferd.Pdf;

/// <summary>The source-generated JSON metadata that <see cref="InvoiceTheme.Parse"/> and <see cref="InvoiceTheme.ToJson"/> use.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true, ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true)]
[JsonSerializable(typeof(InvoiceTheme))]
internal sealed partial class InvoiceThemeJsonContext : JsonSerializerContext;
