namespace ZugferdApp.Core.Vat;

/// <summary>
/// Plain-language per-line VAT treatment, chosen by the user in the UI; maps to a
/// <see cref="VatCategoryCode"/> plus an optional exemption reason code.
/// </summary>
public enum VatTreatment
{
    /// <summary>
    /// Six treatments map onto five category codes, so at least two share one.
    /// </summary>
    StandardRate,
    ReducedRate,
    ReverseCharge,
    IntraCommunitySupply,
    Exempt,
    SmallBusiness,
}
