namespace ZugferdApp.Core.Domain;

/// <summary>A unit choice: its UN/ECE Rec. 20 code and its (English) name.</summary>
public sealed record UnitOption(string Code, string Description, bool IsCustom = false)
{
    // A unit is the same choice in every language, so a combo box finds it whatever its label.
    public bool Equals(UnitOption? other) => other is not null && Code == other.Code && IsCustom == other.IsCustom;

    /// <summary>
    /// Uses the same fields as Equals. Description is left out so that a translated label still
    /// hashes alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Code, IsCustom);
}

public static class UnitCodes
{
    /// <summary>A unit named by the user; stored as C62 with a custom name.</summary>
    public static UnitOption CustomOption { get; } = new("C62", "Custom unit…", IsCustom: true);

    /// <summary>
    /// CustomOption shares C62 with Piece; only IsCustom tells them apart under Equals. It is the
    /// same instance as UnitCodes.CustomOption and stays last.
    /// </summary>
    public static IReadOnlyList<UnitOption> All { get; } =
    [
        new("C62", "Piece"),
        new("HUR", "Hour"),
        new("DAY", "Day"),
        new("WEE", "Week"),
        new("MON", "Month"),
        new("ANN", "Year"),
        new("E48", "Service unit"),
        new("KGM", "Kilogram"),
        new("GRM", "Gram"),
        new("TNE", "Tonne"),
        new("LTR", "Litre"),
        new("MTR", "Metre"),
        new("MTK", "Square metre"),
        new("MTQ", "Cubic metre"),
        new("KMT", "Kilometre"),
        new("SET", "Set"),
        new("PR", "Pair"),
        new("XBX", "Box"),
        new("XPA", "Packet"),
        new("KWH", "Kilowatt hour"),
        CustomOption,
    ];
}
