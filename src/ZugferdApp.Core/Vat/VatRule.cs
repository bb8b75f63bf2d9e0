namespace ZugferdApp.Core.Vat;

/// <summary>What a <see cref="VatTreatment"/> means on an invoice: its category, code, legal note and the data it needs.</summary>
public sealed record VatRule(
    VatTreatment Treatment,
    VatCategoryCode Category,
    bool ZeroRated,
    string? ExemptionReasonCode,
    string? LegalNoteKey,
    bool RequiresBuyerVatNumber,
    bool RequiresSellerVatNumber,
    bool RequiresExemptionReasonText)
{
    /// <summary>The rate that applies: 0 when the treatment is zero-rated.</summary>
    public decimal EffectivePercent(decimal percent) => ZeroRated ? 0m : percent;
}
