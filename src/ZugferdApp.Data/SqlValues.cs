/*
 * Helpers for moving values between .NET types and SQLite storage. Decimals go in as REAL, dates
 * as yyyy-MM-dd text and timestamps as round-trip "O" text, all with invariant culture. Extension
 * readers fetch a column by name and map NULL to null, zero, empty text or a fallback, depending
 * on the helper.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZugferdApp.Data;

internal static class SqlValues
{
    public static double ToReal(decimal value) => (double)value;
    public static string ToText(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string ToText(DateTime value) => value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// A NULL column reads as 0m rather than null. Non-null values go through double, so they come
    /// back as the double nearest to what was stored.
    /// </summary>
    public static decimal Decimal(this IDataRecord record, string column)
    {
        var ordinal = record.GetOrdinal(column);
        return record.IsDBNull(ordinal) ? 0m : (decimal)record.GetDouble(ordinal);
    }

    /// <summary>
    /// Needs non-null text in exactly yyyy-MM-dd. A NULL column makes String return null, which
    /// ParseExact rejects with an exception.
    /// </summary>
    public static DateOnly Date(this IDataRecord record, string column)
        => DateOnly.ParseExact(record.String(column)!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL, empty or whitespace text gives null instead of an exception.
    /// </summary>
    public static DateOnly? NullableDate(this IDataRecord record, string column)
    {
        var value = record.String(column);
        return string.IsNullOrWhiteSpace(value) ? null : DateOnly.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// RoundtripKind keeps the Kind encoded in the text. A value written with ToText from a UTC
    /// DateTime ends in Z and parses back as Utc.
    /// </summary>
    public static DateTime Timestamp(this IDataRecord record, string column)
        => DateTime.Parse(record.String(column)!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    public static DateTime? NullableTimestamp(this IDataRecord record, string column)
    {
        var value = record.String(column);
        return string.IsNullOrWhiteSpace(value)
            ? null
            : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public static string? String(this IDataRecord record, string column)
    {
        var ordinal = record.GetOrdinal(column);
        return record.IsDBNull(ordinal) ? null : record.GetString(ordinal);
    }

    /// <summary>
    /// Like String, but NULL becomes an empty string.
    /// </summary>
    public static string Text(this IDataRecord record, string column)
        => record.String(column) ?? string.Empty;

    public static long Long(this IDataRecord record, string column)
        => record.GetInt64(record.GetOrdinal(column));

    public static long? NullableLong(this IDataRecord record, string column)
    {
        var ordinal = record.GetOrdinal(column);
        return record.IsDBNull(ordinal) ? null : record.GetInt64(ordinal);
    }

    public static int Int(this IDataRecord record, string column)
        => record.GetInt32(record.GetOrdinal(column));

    /// <summary>
    /// Any nonzero integer is true, matching the 1/0 that writers store.
    /// </summary>
    public static bool Bool(this IDataRecord record, string column) => record.Long(column) != 0;

    public static byte[]? Blob(this IDataRecord record, string column)
    {
        var ordinal = record.GetOrdinal(column);
        return record.IsDBNull(ordinal) ? null : (byte[])record.GetValue(ordinal);
    }

    /// <summary>
    /// NULL or unknown text gives fallback. Enum.TryParse also accepts numeric strings, so "7"
    /// parses even without a member of that value.
    /// </summary>
    public static TEnum Enum<TEnum>(this IDataRecord record, string column, TEnum fallback)
        where TEnum : struct, Enum
        => System.Enum.TryParse<TEnum>(record.String(column), out var value) ? value : fallback;

    /// <summary>
    /// Null values are bound as DBNull, so callers can pass nullable values directly.
    /// </summary>
    public static void Add(this SqliteCommand command, string name, object? value)
        => command.Parameters.AddWithValue(name, value ?? DBNull.Value);
}
