/*
 * Defines the two layout options, "Template" and "Plain". Each label is German when the active
 * localization reports German, and English otherwise or when none is active.
 */
using ZugferdApp.App.Services;

namespace ZugferdApp.App.ViewModels;

/// <summary>
/// Layout options resolved in the current UI language.
/// </summary>
public sealed record InvoiceLayoutOption(string Value)
{
    public string Label => Value switch
    {
        "Template" => LocalizationService.Active?.IsGerman == true ? "Vorlagenlayout" : "Template",
        "Plain" => LocalizationService.Active?.IsGerman == true ? "Standardlayout" : "Plain",
        _ => Value
    };

    public override string ToString() => Label;

    /// <summary>
    /// Each read builds new records with fresh labels.
    /// </summary>
    public static IReadOnlyList<InvoiceLayoutOption> All =>
    [
        new("Template"),
        new("Plain")
    ];
}
