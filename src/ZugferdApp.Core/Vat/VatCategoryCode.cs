namespace ZugferdApp.Core.Vat;

/// <summary>
/// EN 16931 VAT category codes (BT-118) used by the app.
/// </summary>
public enum VatCategoryCode
{
    /// <summary>
    /// Names are the literal BT-118 codes; implicit values mean reordering renumbers them.
    /// </summary>
    S,   // Standard rate
    Z,   // Zero rated — taxable at 0%
    E,   // Exempt from VAT (domestic exemption; reason text/code supplied separately)
    AE,  // Reverse charge
    K,   // Intra-community supply (free of VAT)
}
