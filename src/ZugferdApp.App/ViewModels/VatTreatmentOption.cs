using ZugferdApp.App.Services;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Vat;

namespace ZugferdApp.App.ViewModels;

/// <summary>
/// One choice offered in the VAT selector: a treatment together with the
/// percentage it applies.
/// </summary>
public sealed record VatTreatmentOption(VatTreatment Treatment, decimal Percent, string Label, string Hint)
{
    /// <summary>
    /// Combo boxes without an item template call ToString, so they show the label.
    /// </summary>
    public override string ToString() => Label;

    /// <summary>
    /// The choices offered for one company: its standard rate, its reduced
    /// rates from highest to lowest, then the zero-rated treatments that can
    /// be selected on a line.
    /// </summary>
    public static IReadOnlyList<VatTreatmentOption> For(Company company)
    {
        ArgumentNullException.ThrowIfNull(company);
        var options = new List<VatTreatmentOption>
        {
            Describe(VatTreatment.StandardRate, company.StandardVatRate)
        };
        // Reduced rates are shown highest first. Duplicate rates give duplicate options, and an
        // empty list adds none.
        options.AddRange(company.ReducedVatRates.OrderByDescending(rate => rate).Select(rate => Describe(VatTreatment.ReducedRate, rate)));
        // Only zero-rated treatments that can be picked on a line are added, each described at 0
        // percent.
        options.AddRange(VatRules.SelectableOnLine.Where(t => VatRules.For(t).ZeroRated).Select(t => Describe(t, 0m)));
        return options;
    }

    /// <summary>
    /// What one choice says about itself. Label and hint are translated when
    /// a localization is active.
    /// </summary>
    public static VatTreatmentOption Describe(VatTreatment treatment, decimal percent)
    {
        var rule = VatRules.For(treatment);
        // The option carries the rule's effective percentage, not the one passed in, so Match can
        // compare the same way.
        var effective = rule.EffectivePercent(percent);

        var (label, hint) = treatment switch
        {
            VatTreatment.StandardRate => (
                "Standard rate",
                "The normal rate for most goods and services."),

            VatTreatment.ReducedRate => (
                "Reduced rate",
                "Food, books, public transport and similar."),

            VatTreatment.ReverseCharge => (
                "§ 13b UStG – Reverse charge",
                "The recipient is liable for the VAT under § 13b UStG. Both VAT numbers are required."),

            VatTreatment.IntraCommunitySupply => (
                "Intra-community supply",
                "Goods to a VAT-registered business in another EU country. Needs both VAT numbers."),

            VatTreatment.Exempt => (
                "Exempt",
                "You must state the reason for the exemption."),

            VatTreatment.SmallBusiness => (
                "Small business, § 19 UStG",
                "Applied to every line because of your company setting."),

            _ => (treatment.ToString(), string.Empty)
        };

        // When no localization is active, the English label and hint are used unchanged.
        var localization = LocalizationService.Active;

        return new VatTreatmentOption(
            treatment,
            effective,
            $"{localization?.Text(label) ?? label} ({effective:0.##}%)",
            localization?.Text(hint) ?? hint);
    }

    /// <summary>
    /// The choice matching an invoice line, or <c>null</c> when no option has
    /// that treatment and effective percentage.
    /// </summary>
    public static VatTreatmentOption? Match(IEnumerable<VatTreatmentOption> options, VatTreatment treatment, decimal percent)
    {
        // The line's percentage is normalized exactly as in Describe. The first equal option wins
        // if several match.
        var effective = VatRules.For(treatment).EffectivePercent(percent);
        return options.FirstOrDefault(o => o.Treatment == treatment && o.Percent == effective);
    }
}
