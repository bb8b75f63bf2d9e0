/*
 * Keeps application settings as string key/value pairs in the Settings table. It adds typed
 * helpers for booleans and for remembering the last due-date rule and currency, each falling back
 * to a default when the stored text is missing or unreadable.
 */
using ZugferdApp.Core.Domain;

namespace ZugferdApp.Data;

public sealed class SettingsRepository
{
    public const string UiLanguage = "ui.language";
    public const string InvoiceLanguage = "invoice.language";
    public const string LastDueDateRule = "invoice.lastDueDateRule";
    public const string LastCurrency = "invoice.lastCurrency";
    public const string PrintProductDescriptionOnInvoice = "invoice.printProductDescription";
    public const string PrintProductDescriptionOnQuotation = "quotation.printProductDescription";

    private readonly Database db;

    public SettingsRepository(Database database)
    {
        db = database;
    }

    /// <summary>
    /// Returns null when the key has no row, and also when the stored value is not text.
    /// </summary>
    public string? Get(string key)
    {
        using var connection = db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Settings WHERE Key = $key;";
        command.Add("$key", key);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Upsert: inserts the key, or overwrites Value when the key already exists.
    /// </summary>
    public void Set(string key, string value)
    {
        using var connection = db.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO Settings (Key, Value) VALUES ($key, $value)
ON CONFLICT (Key) DO UPDATE SET Value = excluded.Value;
""";
        command.Add("$key", key);
        command.Add("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing value or text that bool.TryParse rejects yields defaultValue. SetBoolean writes
    /// "True"/"False", which TryParse reads back.
    /// </summary>
    public bool GetBoolean(string key, bool defaultValue = false)
        => Get(key) is { } value && bool.TryParse(value, out var parsed) ? parsed : defaultValue;

    public void SetBoolean(string key, bool value)
        => Set(key, value.ToString());

    public DueDateRule LastDueDateRuleOrDefault()
        => Enum.TryParse<DueDateRule>(Get(LastDueDateRule), out var rule) ? rule : DueDateRule.Days30;

    /// <summary>
    /// Custom is never stored, so the remembered rule stays the last non-custom choice.
    /// </summary>
    public void RememberDueDateRule(DueDateRule rule)
    {
        if (rule != DueDateRule.Custom)
            Set(LastDueDateRule, rule.ToString());
    }

    public string LastCurrencyOrDefault() => Get(LastCurrency) ?? "EUR";

    /// <summary>
    /// Blank input is ignored. Other input is trimmed and upper-cased, so " eur " is stored as EUR.
    /// </summary>
    public void RememberCurrency(string currency)
    {
        if (!string.IsNullOrWhiteSpace(currency))
            Set(LastCurrency, currency.Trim().ToUpperInvariant());
    }

}
