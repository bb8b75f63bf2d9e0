/*
 * Maps a country code to its standard and reduced VAT rates, matching the trimmed code
 * case-insensitively. IsKnown lets callers test a code before calling For, which throws
 * KeyNotFoundException for an unknown code.
 */
namespace ZugferdApp.Core.Vat;

/// <summary>A country's standard and reduced VAT rates.</summary>
public sealed record CountryVatRates(decimal Standard, IReadOnlyList<decimal> Reduced);

/// <summary>The reference VAT rates of the countries the app sets up (see migration 13).</summary>
public static class VatRateTable
{
    /// <summary>
    /// Reduced rates are listed highest first.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CountryVatRates> Rates = new Dictionary<string, CountryVatRates>(StringComparer.OrdinalIgnoreCase)
    {
        ["DE"] = new(19m, [7m]),
        ["AT"] = new(20m, [13m, 10m]),
        ["BE"] = new(21m, [12m, 6m]),
        ["FR"] = new(20m, [10m, 5.5m, 2.1m]),
        ["NL"] = new(21m, [9m]),
        ["LU"] = new(17m, [14m, 8m, 3m]),
        ["IT"] = new(22m, [10m, 5m, 4m]),
        ["ES"] = new(21m, [10m, 4m]),
        ["PL"] = new(23m, [8m, 5m]),
        ["CH"] = new(8.1m, [3.8m, 2.6m]),
    };

    /// <summary>
    /// A null or unlisted code returns false instead of throwing.
    /// </summary>
    public static bool IsKnown(string? country) => country is not null && Rates.ContainsKey(country.Trim());

    public static CountryVatRates For(string country)
        => Rates.TryGetValue(country.Trim(), out var rates) ? rates : throw new KeyNotFoundException($"No VAT rates are known for '{country}'.");
}
