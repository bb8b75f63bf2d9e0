/*
 * Checks one customer record on its own and lists the problems found as errors or warnings in a
 * ValidationResult. All checks run and none of them stops the others. The only outside knowledge
 * is the optional uniqueness callback, which is asked about the customer number only when one is
 * entered. Missing street or VAT number and a suspect email address give warnings only.
 */
namespace ZugferdApp.Core.Validation;

/// <summary>
/// Validates a <see cref="Domain.Customer"/> on its own — the bill-to party of an invoice.
/// <c>isNumberUnique</c> is an optional hook for the one check this object can't make alone:
/// is the chosen customer number already used by another customer?
/// </summary>
public static class CustomerValidator
{
    /// <summary>
    /// isNumberUnique receives the trimmed customer number and must return true when that number is
    /// free; leaving it null skips the uniqueness check.
    /// </summary>
    public static ValidationResult Validate(Domain.Customer customer, Func<string, bool>? isNumberUnique = null)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var messages = new List<ValidationMessage>();

        if (string.IsNullOrWhiteSpace(customer.CompanyName))
        {
            Error(messages, nameof(customer.CompanyName), "Enter the customer's name.",
                rule: "BR-07");
        }

        if (string.IsNullOrWhiteSpace(customer.PostalCode) || string.IsNullOrWhiteSpace(customer.City))
        {
            Error(messages, nameof(customer.City), "Enter the customer's postcode and city.",
                rule: "BR-10");
        }

        if (string.IsNullOrWhiteSpace(customer.Country) || customer.Country.Trim().Length != 2)
        {
            Error(messages, nameof(customer.Country), "The country must be a two-letter ISO code, for example DE.",
                rule: "BR-09");
        }

        // The length is checked after trimming, so " EUR " passes; the letters are not looked up
        // in any currency list.
        if (string.IsNullOrWhiteSpace(customer.DefaultCurrency) || customer.DefaultCurrency.Trim().Length != 3)
        {
            Error(messages, nameof(customer.DefaultCurrency), "The currency must be a three-letter ISO code, for example EUR.");
        }

        if (customer.DefaultPaymentTermDays < 0)
        {
            Error(messages, nameof(customer.DefaultPaymentTermDays), "The payment term cannot be negative.");
        }

        if (customer.EarlyPaymentDiscountPercent is < 0m or > 100m)
        {
            Error(messages, nameof(customer.EarlyPaymentDiscountPercent), "The early payment discount must be between 0 and 100 percent.");
        }

        if (customer.EarlyPaymentDiscountDays is < 0 or > 365)
        {
            Error(messages, nameof(customer.EarlyPaymentDiscountDays), "The early payment discount period must be between 0 and 365 days.");
        }

        // A discount with no period is an error, for example 2 percent with 0 days; a negative
        // period only triggers the range error above, not this one.
        if (customer.EarlyPaymentDiscountPercent > 0m && customer.EarlyPaymentDiscountDays == 0)
        {
            Error(messages, nameof(customer.EarlyPaymentDiscountDays), "Enter an early payment discount period when a discount percentage is used.");
        }

        // A blank number gives only the "enter" error, so the callback never sees an empty value.
        if (string.IsNullOrWhiteSpace(customer.CustomerNumber))
        {
            Error(messages, nameof(customer.CustomerNumber), "Enter a customer number.");
        }
        else if (isNumberUnique is not null && !isNumberUnique(customer.CustomerNumber.Trim()))
        {
            Error(messages, nameof(customer.CustomerNumber), $"Customer number {customer.CustomerNumber.Trim()} is already in use.");
        }

        if (string.IsNullOrWhiteSpace(customer.Street))
        {
            Warning(messages, nameof(customer.Street), "Most invoices are expected to show a street address.");
        }

        if (string.IsNullOrWhiteSpace(customer.VatNumber))
        {
            Warning(messages, nameof(customer.VatNumber), "Without a VAT number this customer cannot be invoiced under reverse charge or as an intra-community supply.");
        }

        // An empty email is allowed; only a filled-in one is tested, and a failure is only a
        // warning.
        if (!string.IsNullOrWhiteSpace(customer.Email) && !LooksLikeEmail(customer.Email))
        {
            Warning(messages, nameof(customer.Email), "This email address looks wrong.");
        }

        return new ValidationResult(messages);
    }

    private static bool LooksLikeEmail(string value)
    {
        var trimmed = value.Trim();
        var at = trimmed.IndexOf('@');
        return at > 0 && trimmed.LastIndexOf('@') == at && at < trimmed.Length - 1;
    }

    /// <summary>
    /// Messages are appended in call order, so the result lists them in the order the checks run.
    /// </summary>
    private static void Error(List<ValidationMessage> messages, string field, string text, string? rule = null) =>
        messages.Add(new ValidationMessage(ValidationSeverity.Error, field, text, rule));

    private static void Warning(List<ValidationMessage> messages, string field, string text, string? rule = null) =>
        messages.Add(new ValidationMessage(ValidationSeverity.Warning, field, text, rule));
}
