namespace ZugferdApp.Core.Validation;

/// <summary>One finding of a validator; Rule is the EN 16931 (or app) rule id where there is one.</summary>
public sealed record ValidationMessage(ValidationSeverity Severity, string Field, string Message, string? Rule = null);

/// <summary>All findings of one validation; valid when none is an error.</summary>
public sealed class ValidationResult
{
    public ValidationResult(IEnumerable<ValidationMessage> messages) => Messages = messages.ToArray();

    public IReadOnlyList<ValidationMessage> Messages { get; }

    public bool IsValid => Messages.All(message => message.Severity != ValidationSeverity.Error);
}
