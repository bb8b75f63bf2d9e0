using ZugferdApp.Core.Vat;

namespace ZugferdApp.Core.Calculation;

/// <summary>
/// One VAT breakdown group (BG-23): rows are grouped by the combination of VAT category code,
/// rate percentage and, for exempt/intra-community categories, the exemption reason (BR-E-10 etc.).
/// </summary>
public sealed record VatBreakdownRow(
    VatCategoryCode Category,
    decimal Percent,
    string? ExemptionReasonCode,
    string? ExemptionReasonText,
    decimal BasisAmount,
    decimal TaxAmount);

/// <summary>
/// Property names follow the CII monetary summation elements; VatBreakdown holds one row per VAT
/// category, rate and exemption reason group.
/// </summary>
public sealed record InvoiceTotals(
    IReadOnlyList<LineTotal> Lines,
    IReadOnlyList<VatBreakdownRow> VatBreakdown,
    decimal LineTotalAmount,
    decimal TaxBasisTotalAmount,
    decimal TaxTotalAmount,
    decimal GrandTotalAmount,
    decimal DuePayableAmount);
