using ZugferdApp.Core.Vat;

namespace ZugferdApp.App.ViewModels;

/// <summary>
/// A VAT rate offered for selection; without a treatment it stands for a
/// custom rate.
/// </summary>
public sealed record VatRateChoice(VatTreatment? Treatment, decimal? Rate, string Label)
{
    /// <summary>
    /// Rate does not affect this check.
    /// </summary>
    public bool IsCustom => !Treatment.HasValue;

    /// <summary>
    /// Showing the choice as text yields only its Label.
    /// </summary>
    public override string ToString() => Label;
}
