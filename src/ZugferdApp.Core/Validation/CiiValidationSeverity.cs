namespace ZugferdApp.Core.Validation;

/// <summary>
/// Severity of problems found while reading a CII XML for import. Kept separate from
/// <see cref="ValidationSeverity"/> because an import issue isn't the same thing as a business-rule
/// violation on a draft you typed yourself.
/// </summary>
public enum CiiValidationSeverity
{
    /// <summary>
    /// Same numbers as ValidationSeverity, but converting between them needs an explicit cast.
    /// </summary>
    Warning = 0,
    Error = 1,
}
