/*
 * Two severity levels for validation findings; Warning is numbered below Error.
 */
namespace ZugferdApp.Core.Validation;

public enum ValidationSeverity
{
    Warning = 0,
    Error = 1,
}
