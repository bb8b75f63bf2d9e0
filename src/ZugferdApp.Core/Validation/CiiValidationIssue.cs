namespace ZugferdApp.Core.Validation;

/// <summary>A single finding from validating generated CII XML.</summary>
/// <param name="RuleId">The identifier of the rule or check that produced the finding.</param>
/// <param name="Severity">
/// <see cref="CiiValidationSeverity.Error"/> or <see cref="CiiValidationSeverity.Warning"/>.
/// </param>
/// <param name="Field">The field or document part the finding refers to.</param>
/// <param name="Message">The validator's own, user-facing message.</param>
public sealed record CiiValidationIssue(
    string RuleId,
    CiiValidationSeverity Severity,
    string Field,
    string Message,
    string? ExpectedValue = null,
    string? ActualValue = null)
{
    /// <summary>
    /// ExpectedValue and ActualValue stay null unless given. The validator passes amounts as
    /// two-decimal invariant strings.
    /// </summary>
    public static CiiValidationIssue Error(string ruleId, string field, string message, string? expectedValue = null, string? actualValue = null) =>
        new(ruleId, CiiValidationSeverity.Error, field, message, expectedValue, actualValue);

    /// <summary>
    /// Same shape as Error. Only the severity differs.
    /// </summary>
    public static CiiValidationIssue Warning(string ruleId, string field, string message, string? expectedValue = null, string? actualValue = null) =>
        new(ruleId, CiiValidationSeverity.Warning, field, message, expectedValue, actualValue);
}
