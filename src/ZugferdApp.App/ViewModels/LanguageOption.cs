/*
 * Builds one language choice per code in LegalNotes.SupportedLanguages, naming de, fr and en in
 * their own language and showing any other code in upper case.
 */
using System.Collections.Generic;
using System.Linq;
using ZugferdApp.Core.Vat;

namespace ZugferdApp.App.ViewModels;

public sealed record LanguageOption(string Code, string Label)
{
    public static IReadOnlyList<LanguageOption> All { get; } =
    [
        .. LegalNotes.SupportedLanguages.Select(code => new LanguageOption(
            code,
            code switch
            {
                "de" => "Deutsch",
                "fr" => "Français",
                "en" => "English",
                _ => code.ToUpperInvariant()
            }))
    ];

    public override string ToString() => Label;
}
