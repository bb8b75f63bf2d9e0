using System.Text.Json;
using System.Text.Json.Serialization;

namespace UblToZugferd.Pdf;

/// <summary>
/// Visual options for the generated invoice PDF. Every property has a default.
/// Load a full set of options from a small JSON file with <see cref="Load(string)"/>;
/// all keys are optional.
/// </summary>
public sealed class InvoiceTheme
{
    /// <summary>Main brand colour: title, table header fill, rules (hex #RRGGBB).</summary>
    public string BrandColor { get; set; } = "#1F4E79";

    /// <summary>Accent colour: miniature bar, secondary fills (hex #RRGGBB).</summary>
    public string AccentColor { get; set; } = "#2E75B6";

    /// <summary>Body text colour (hex #RRGGBB).</summary>
    public string TextColor { get; set; } = "#1A1A1A";

    /// <summary>Muted supplementary text colour: parties, tax ids, meta labels (hex #RRGGBB).</summary>
    public string MutedColor { get; set; } = "#6B7280";

    /// <summary>Panel fill colour, e.g. the totals card background (hex #RRGGBB).</summary>
    public string CardColor { get; set; } = "#F3F6FB";

    /// <summary>Text colour on the title bar and table header (hex #RRGGBB).</summary>
    public string HeaderTextColor { get; set; } = "#FFFFFF";

    /// <summary>Font family name, e.g. "Lato", "Helvetica" or "Times New Roman".</summary>
    public string FontFamily { get; set; } = "Lato";

    /// <summary>Base font size in points.</summary>
    public float BaseFontSize { get; set; } = 9f;

    /// <summary>Page margin in millimetres.</summary>
    public float PageMarginMm { get; set; } = 16f;

    /// <summary>Date/number/currency format culture name, e.g. "en-GB", "de-DE".</summary>
    public string Culture { get; set; } = "en-GB";

    /// <summary>Maximum logo height in millimetres.</summary>
    public float LogoMaxHeightMm { get; set; } = 18f;

    /// <summary>Optional logo image path.</summary>
    public string? LogoPath { get; set; }

    /// <summary>Static footer text printed at the bottom of every page. Empty = none.</summary>
    public string? FooterText { get; set; }

    /// <summary>Whether the seller contact block is printed.</summary>
    public bool ShowContactBlock { get; set; } = true;

    /// <summary>Whether invoice lines are alternately shaded.</summary>
    public bool ZebraStripes { get; set; } = true;

    /// <summary>Whether invoice lines with descriptions get a second item line.</summary>
    public bool ShowProductDescriptions { get; set; } = true;

    /// <summary>Whether a SEPA EPC QR code is printed when enough payment data is present.</summary>
    public bool ShowPaymentQrCode { get; set; } = true;

    /// <summary>Early-payment discount percentage.</summary>
    public decimal EarlyPaymentDiscountPercent { get; set; }

    /// <summary>Deadline for the early-payment discount if available.</summary>
    public DateTime? EarlyPaymentDiscountDeadline { get; set; }

    /// <summary>Early-payment discount amount if present.</summary>
    public decimal? EarlyPaymentDiscountAmount { get; set; }

    /// <summary>Early-payment payable amount if present.</summary>
    public decimal? EarlyPaymentDiscountPayable { get; set; }

    /// <summary>Whether the discount block is shown inside its coloured panel.</summary>
    public bool UseColoredEarlyPaymentDiscountBox { get; set; } = true;

    /// <summary>
    /// Label overrides, keyed like <see cref="DefaultLabels"/>.
    /// Missing keys fall back to English.
    /// </summary>
    public Dictionary<string, string> Labels { get; set; } = new();

    /// <summary>English labels used when no override is given.</summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultLabels = new Dictionary<string, string>
    {
        ["invoice"] = "Invoice",
        ["credit_note"] = "Credit Note",
        ["invoice_no"] = "Invoice no.",
        ["date"] = "Date",
        ["due_date"] = "Due date",
        ["delivery_date"] = "Delivery date",
        ["buyer_ref"] = "Buyer ref.",
        ["seller"] = "From",
        ["buyer"] = "Bill to",
        ["vat"] = "VAT",
        ["line"] = "#",
        ["description"] = "Description",
        ["qty"] = "Qty",
        ["unit_price"] = "Unit price",
        ["line_total"] = "Amount",
        ["subtotal"] = "Subtotal",
        ["allowance"] = "Allowances",
        ["charge"] = "Charges",
        ["tax_basis"] = "Net total",
        ["grand_total"] = "Total",
        ["prepaid"] = "Prepaid",
        ["rounding"] = "Rounding",
        ["amount_due"] = "Amount due",
        ["payment_terms"] = "Payment terms",
        ["payment_details"] = "Payment details",
        ["scan_to_pay"] = "Scan to pay",
        ["early_payment_discount"] = "early payment discount if paid by",
        ["discount_amount"] = "Discount amount",
        ["iban"] = "IBAN",
        ["bic"] = "BIC",
        ["reference"] = "Reference",
        ["notes"] = "Notes",
        ["page"] = "Page"
    };

    /// <summary>
    /// Resolves the display text for a label key: a usable override first, then the English
    /// default, then the key itself. For example, a key found in neither dictionary, such as "foo",
    /// returns "foo" instead of throwing.
    /// </summary>
    public string Label(string key)
    {
        // An override that is null, empty or whitespace only counts as missing, so a blank entry
        // in a theme file cannot erase a label.
        return Labels.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : DefaultLabels.GetValueOrDefault(key, key);
    }

    /// <summary>A new theme with every option at its default.</summary>
    [JsonIgnore]
    public static InvoiceTheme Default => new();

    /// <summary>Loads a theme from a JSON file. Missing keys keep their defaults.</summary>
    public static InvoiceTheme Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>Parses a theme from JSON text. Missing keys keep their defaults.</summary>
    public static InvoiceTheme Parse(string json)
    {
        // Deserialize returns null when the text is the JSON literal null, and that case gives a
        // fresh default theme. Malformed JSON still throws a JsonException. Keys absent from the
        // text keep their property initialiser values, since only keys present in the text are
        // assigned.
        return JsonSerializer.Deserialize(json, InvoiceThemeJsonContext.Default.InvoiceTheme) ?? Default;
    }

    /// <summary>
    /// Serialises through the same source-generated context that Parse uses, so the output reads
    /// back with Parse or Load. Static members such as DefaultLabels are not written.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, InvoiceThemeJsonContext.Default.InvoiceTheme);
}
