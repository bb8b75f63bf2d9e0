/*
 * Checks a product's fields and returns each failing one as an error, named by its property and
 * with no rule id. The result is valid only when no check fails.
 */
namespace ZugferdApp.Core.Validation;

/// <summary>
/// Validates a <see cref="Domain.Product"/> with the same rules the product CSV import applies to one row.
/// </summary>
public static class ProductValidator
{
    public static ValidationResult Validate(Domain.Product product)
    {
        ArgumentNullException.ThrowIfNull(product);

        var messages = new List<ValidationMessage>();
        if (string.IsNullOrWhiteSpace(product.ProductCode))
        {
            Error(messages, nameof(product.ProductCode), "Enter a product code.");
        }
        if (string.IsNullOrWhiteSpace(product.Name))
        {
            Error(messages, nameof(product.Name), "Enter the product name.");
        }
        if (string.IsNullOrWhiteSpace(product.UnitCode))
        {
            Error(messages, nameof(product.UnitCode), "Choose a unit.");
        }
        // Zero is allowed for price and for stock; only negative values fail.
        if (product.DefaultUnitPrice < 0m)
        {
            Error(messages, nameof(product.DefaultUnitPrice), "The price cannot be negative.");
        }
        if (product.OnHand < 0m)
        {
            Error(messages, nameof(product.OnHand), "The quantity on hand cannot be negative.");
        }
        // Zero days is rejected as well, so the model default of 1 is the lowest accepted value.
        if (product.LeadTimeDays < 1)
        {
            Error(messages, nameof(product.LeadTimeDays), "The lead time must be at least one day.");
        }
        return new ValidationResult(messages);
    }

    private static void Error(List<ValidationMessage> messages, string field, string text) =>
        messages.Add(new ValidationMessage(ValidationSeverity.Error, field, text));
}
