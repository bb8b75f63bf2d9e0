using static System.Environment;

namespace ZugferdApp.Core.Validation;

/// <summary>
/// The validation report for generated CII XML, combining all findings into one list.
/// </summary>
public sealed class CiiValidationResult
{
    public CiiValidationResult(IEnumerable<CiiValidationIssue> issues)
    {
        // A null sequence gives an empty list, and ToArray copies the issues so later changes to
        // the source sequence do not affect this result.
        Issues = issues?.ToArray() ?? [];
    }

    /// <summary>All issues, in constructor argument order.</summary>
    public IReadOnlyList<CiiValidationIssue> Issues { get; }

    /// <summary><see langword="true"/> when there are no <see cref="CiiValidationSeverity.Error"/>s.</summary>
    public bool IsValid => Issues.All(issue => issue.Severity != CiiValidationSeverity.Error);

    /// <summary>
    /// Warnings never affect IsValid; only errors are counted here.
    /// </summary>
    public int ErrorCount => Issues.Count(issue => issue.Severity == CiiValidationSeverity.Error);

    public int WarningCount => Issues.Count(issue => issue.Severity == CiiValidationSeverity.Warning);

    /// <summary>A single, readable block of text listing every issue.</summary>
    public string ToDisplayText()
    {
        // An empty list gives a success sentence instead of an empty string.
        if (Issues.Count == 0)
        {
            return "The CII XML passed all configured validation checks.";
        }

        return string.Join(
            NewLine,
            Issues.Select(issue =>
            {
                // The suffix is left out only when both values are null; if just one is given, the
                // other shows as "(not specified)".
                var expectation = (issue.ExpectedValue, issue.ActualValue) switch
                {
                    (null, null) => string.Empty,
                    var (expected, actual) => $" Expected: {expected ?? "(not specified)"}. Actual: {actual ?? "(not specified)"}."
                };
                return $"[{issue.Severity}] [{issue.RuleId}] {issue.Message} Field: {issue.Field}.{expectation}";
            }));
    }
}
