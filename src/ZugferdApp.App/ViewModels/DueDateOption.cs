using System.Collections.Generic;
using ZugferdApp.Core.Domain;
using ZugferdApp.App.Services;

namespace ZugferdApp.App.ViewModels;

/// <summary>
/// A due-date choice shown to the user. The rule itself stays canonical so the
/// calculation logic in the core is untouched by the chosen language.
/// </summary>
public sealed record DueDateOption(DueDateRule Rule)
{
    /// <summary>
    /// Computed on every read, so the text follows the active language. Rules without a case here
    /// fall back to the enum name.
    /// </summary>
    public string Label => Rule switch
    {
        DueDateRule.Immediate => Translate("Payable on receipt", "Zahlbar bei Erhalt der Rechnung"),
        DueDateRule.Days7 => Translate("7 days", "7 Tage"),
        DueDateRule.Days10 => Translate("10 days", "10 Tage"),
        DueDateRule.Days14 => Translate("14 days", "14 Tage"),
        DueDateRule.Days30 => Translate("30 days", "30 Tage"),
        DueDateRule.Days45 => Translate("45 days", "45 Tage"),
        DueDateRule.Custom => Translate("Custom date", "Individuelles Datum"),
        _ => Rule.ToString()
    };

    /// <summary>
    /// English is used when no localization service is active.
    /// </summary>
    private static string Translate(string english, string german)
        => LocalizationService.Active?.IsGerman == true ? german : english;

    /// <summary>
    /// Each read builds a new list of new options. Record equality compares Rule, so a selection
    /// still matches after the list is rebuilt.
    /// </summary>
    public static IReadOnlyList<DueDateOption> All =>
    [
        new(DueDateRule.Immediate),
        new(DueDateRule.Days7),
        new(DueDateRule.Days10),
        new(DueDateRule.Days14),
        new(DueDateRule.Days30),
        new(DueDateRule.Days45),
        new(DueDateRule.Custom)
    ];

    public override string ToString() => Label;
}
