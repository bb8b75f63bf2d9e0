namespace ZugferdApp.Core.Domain;

/// <summary>Turns a <see cref="DueDateRule"/> into a due date and back from a payment term.</summary>
public static class DueDateRules
{
    /// <summary>
    /// Custom has no entry, so Apply returns null for it and FromDays falls back to it for any
    /// unlisted term, e.g. 21 days. The nullable cast keeps a failed search from yielding the
    /// enum's default value.
    /// </summary>
    private static readonly IReadOnlyDictionary<DueDateRule, int> Days = new Dictionary<DueDateRule, int>
    {
        [DueDateRule.Immediate] = 0,
        [DueDateRule.Days7] = 7,
        [DueDateRule.Days10] = 10,
        [DueDateRule.Days14] = 14,
        [DueDateRule.Days30] = 30,
        [DueDateRule.Days45] = 45,
    };

    /// <summary>The due date under the rule, or null for <see cref="DueDateRule.Custom"/>.</summary>
    public static DateOnly? Apply(DueDateRule rule, DateOnly invoiceDate)
        => Days.TryGetValue(rule, out var days) ? invoiceDate.AddDays(days) : null;

    /// <summary>The rule for a payment term in days, <see cref="DueDateRule.Custom"/> when none matches.</summary>
    public static DueDateRule FromDays(int days)
        => Days.Where(pair => pair.Value == days).Select(pair => (DueDateRule?)pair.Key).FirstOrDefault() ?? DueDateRule.Custom;
}
