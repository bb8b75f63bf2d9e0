/*
 * Maps each VAT treatment to one fixed VatRule in a read-only dictionary built once when the type
 * loads. For looks up that entry and throws for any treatment without one. SelectableOnLine
 * separately lists five treatments for invoice lines and leaves out SmallBusiness.
 */
using System;
using System.Collections.Generic;

namespace ZugferdApp.Core.Vat;

public static class VatRules
{
    /// <summary>
    /// StandardRate and ReducedRate hold identical values apart from the treatment. Exempt and
    /// SmallBusiness share one category code and differ in their reason key and last flag.
    /// </summary>
    private static readonly IReadOnlyDictionary<VatTreatment, VatRule> Rules = new Dictionary<VatTreatment, VatRule>
    {
        [VatTreatment.StandardRate] = new(VatTreatment.StandardRate, VatCategoryCode.S, false, null, null, false, false, false),
        [VatTreatment.ReducedRate] = new(VatTreatment.ReducedRate, VatCategoryCode.S, false, null, null, false, false, false),
        [VatTreatment.ReverseCharge] = new(VatTreatment.ReverseCharge, VatCategoryCode.AE, true, "VATEX-EU-AE", "reverse_charge", true, true, false),
        [VatTreatment.IntraCommunitySupply] = new(VatTreatment.IntraCommunitySupply, VatCategoryCode.K, true, "VATEX-EU-IC", "intra_community_supply", true, true, false),
        [VatTreatment.Exempt] = new(VatTreatment.Exempt, VatCategoryCode.E, true, null, "exempt", false, false, true),
        [VatTreatment.SmallBusiness] = new(VatTreatment.SmallBusiness, VatCategoryCode.E, true, null, "small_business", false, false, false),
    };

    public static VatRule For(VatTreatment treatment)
    {
        if (!Rules.TryGetValue(treatment, out var rule))
        {
            // Reached for any treatment with no entry, for example an integer cast to VatTreatment
            // that matches none of the six keys.
            throw new ArgumentOutOfRangeException(nameof(treatment), treatment, "No VAT rule is defined for this treatment." );
        }
        return rule;
    }

    /// <summary>The treatments that can be chosen for a single invoice line.</summary>
    public static IReadOnlyList<VatTreatment> SelectableOnLine { get; } =
    [
        VatTreatment.StandardRate,
        VatTreatment.ReducedRate,
        VatTreatment.ReverseCharge,
        VatTreatment.IntraCommunitySupply,
        VatTreatment.Exempt
    ];
}
