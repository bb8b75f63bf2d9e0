/*
 * Describes one invoice or quotation line: product reference, text, quantity, unit, price,
 * discount and VAT treatment, with its rate and exemption reason.
 */
using ZugferdApp.Core.Vat;

namespace ZugferdApp.Core.Domain;

/// <summary>One line of an invoice or a quotation.</summary>
public sealed class InvoiceLine
{
    public long Id { get; set; }
    public int Position { get; set; }
    public long? ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Quantity { get; set; }
    public string UnitCode { get; set; } = "C62";
    public string? CustomUnitName { get; set; }
    public string LineType { get; set; } = "Item";
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// This is a percentage, so 10 means 10% off the rounded gross in InvoiceCalculator.
    /// </summary>
    public decimal DiscountPercent { get; set; }
    public VatTreatment VatTreatment { get; set; } = VatTreatment.StandardRate;
    /// <summary>
    /// Ignored when the treatment is zero-rated, because VatRule.EffectivePercent then returns 0.
    /// </summary>
    public decimal VatPercent { get; set; }
    public string? ExemptionReason { get; set; }
}
