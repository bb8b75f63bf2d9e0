/*
 * Computes line amounts, a VAT breakdown and document totals from invoice lines. Each line is
 * rounded to cents and classified by its effective VAT rule. Lines that share a category, rate,
 * exemption code and reason form one breakdown row, whose tax comes from the summed basis. The
 * totals are plain sums of these values.
 */
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Vat;

namespace ZugferdApp.Core.Calculation;

/// <summary>The amounts of one line: quantity × price, less its discount.</summary>
public sealed record LineTotal(int Position, decimal GrossLineAmount, decimal DiscountAmount, decimal NetAmount);

public static class InvoiceCalculator
{
    /// <summary>Line amounts, the VAT breakdown (tax rounded once per group) and the document totals.</summary>
    public static InvoiceTotals Calculate(IEnumerable<InvoiceLine> lines, bool smallBusinessRule)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var rows = lines.Select(line =>
        {
            // Gross and discount are each rounded to cents, so net is exact cent arithmetic. For
            // example, 3 × 19.995 = 59.985 gives 59.99; a 10% discount of 5.999 gives 6.00; net is
            // 53.99.
            var gross = Round(line.Quantity * line.UnitPrice);
            var discount = Round(gross * line.DiscountPercent / 100m);
            var rule = VatRules.For(EffectiveTreatment(line, smallBusinessRule));
            // The reason is kept, trimmed, only for rules that need one. A blank reason becomes
            // null, so such lines group together.
            var reason = rule.RequiresExemptionReasonText && !string.IsNullOrWhiteSpace(line.ExemptionReason) ? line.ExemptionReason.Trim() : null;
            // A zero-rated rule forces the percent to 0, so those lines group at 0% whatever
            // VatPercent holds.
            return (Total: new LineTotal(line.Position, gross, discount, gross - discount), Rule: rule, Percent: rule.EffectivePercent(line.VatPercent), Reason: reason);
        }).ToList();

        // Tax is rounded once per group, not per line. Two lines of 10.03 at 19% give 20.06 × 0.19
        // = 3.8114, which becomes 3.81, where per-line rounding would give 1.91 + 1.91 = 3.82.
        var breakdown = rows
            .GroupBy(row => (row.Rule.Category, row.Percent, row.Rule.ExemptionReasonCode, row.Reason))
            .Select(group =>
            {
                var basis = group.Sum(row => row.Total.NetAmount);
                return new VatBreakdownRow(group.Key.Category, group.Key.Percent, group.Key.ExemptionReasonCode, group.Key.Reason,
                    basis, Round(basis * group.Key.Percent / 100m));
            })
            .ToList();

        var lineTotal = rows.Sum(row => row.Total.NetAmount);
        var tax = breakdown.Sum(row => row.TaxAmount);
        var grand = lineTotal + tax;
        // The net line sum fills two arguments and net plus tax two more, so each pair is equal.
        return new InvoiceTotals(rows.Select(row => row.Total).ToList(), breakdown, lineTotal, lineTotal, tax, grand, grand);
    }

    /// <summary>Under the small-business rule every line is <see cref="VatTreatment.SmallBusiness"/>.</summary>
    public static VatTreatment EffectiveTreatment(InvoiceLine line, bool smallBusinessRule)
    {
        ArgumentNullException.ThrowIfNull(line);
        return smallBusinessRule ? VatTreatment.SmallBusiness : line.VatTreatment;
    }

    /// <summary>
    /// Every rounding in the calculator uses two decimals with midpoint away from zero, so 0.005
    /// becomes 0.01, not 0.00 as banker's rounding would give.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
