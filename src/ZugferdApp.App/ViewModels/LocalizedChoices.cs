/*
 * Supplies product-type and unit choices whose labels come from the active LocalizationService,
 * and falls back to the English text when no service is active. It also maps a displayed or typed
 * type back to its canonical English name, so stored values do not depend on the current language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZugferdApp.Core.Domain;

namespace ZugferdApp.App.ViewModels;

/// <summary>
/// Product type and unit choices with translated display labels.
/// Canonical values are kept separately so stored data does not change when
/// the interface language changes.
/// </summary>
internal static class LocalizedChoices
{
    private static readonly string[] CanonicalTypes =
    [
        "Item", "Hour", "Project", "Service", "Package", "Day", "Month", "Other"
    ];

    public static IReadOnlyList<UnitOption> Units()
    {
        var localization = Services.LocalizationService.Active;
        return UnitCodes.All
            .Select(unit => new UnitOption(
                unit.Code,
                localization?.Text(unit.Description) ?? unit.Description,
                unit.IsCustom))
            .ToArray();
    }

    public static IReadOnlyList<string> Types()
        => CanonicalTypes.Select(type =>
            Services.LocalizationService.Active?.Text(type) ?? type).ToArray();

    public static string LocalizeType(string? value)
    {
        var canonical = CanonicalizeType(value);
        return Services.LocalizationService.Active?.Text(canonical) ?? canonical;
    }

    public static string CanonicalizeType(string? value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        // Null and whitespace-only input both yield the empty string, not a default type.
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        // Each canonical type is compared, ignoring case, first with its own name and then with
        // its current translation, so " hour " comes back as "Hour".
        foreach (var type in CanonicalTypes)
        {
            if (trimmed.Equals(type, StringComparison.OrdinalIgnoreCase))
            {
                return type;
            }

            var translated = Services.LocalizationService.Active?.Text(type) ?? type;
            if (trimmed.Equals(translated, StringComparison.OrdinalIgnoreCase))
            {
                return type;
            }
        }

        // Text that matches no canonical type or translation is kept as typed, minus surrounding
        // spaces.
        return trimmed;
    }
}
