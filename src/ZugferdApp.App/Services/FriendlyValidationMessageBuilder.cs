/*
 * Turns business-rule validation messages and CII electronic-invoice issues into one readable,
 * localized block of text for the user. Each Build overload maps its input items to a
 * FriendlyItem. It picks a section from the field, rule and message text, replaces known rule ids
 * with plain wording and attaches a section-based fix hint. Items with the same section, rule and
 * wording are collapsed. BuildText then writes a heading, an instruction and one group per section
 * in a fixed order, with errors ahead of warnings. The finished text goes through a localization
 * service as a whole.
 */
using System.Text;
using ZugferdApp.Core.Validation;

namespace ZugferdApp.App.Services;

public static class FriendlyValidationMessageBuilder
{
    /// <summary>
    /// Entry point for business-rule results; the heading and correction line are
    /// caller-overridable English text, translated only after the full message has been assembled.
    /// </summary>
    public static string Build(
        ValidationResult result,
        string heading = "The invoice cannot be finalised",
        LocalizationService? localization = null,
        string correctionInstruction = "Correct the following information and click Finalize again.")
    {
        ArgumentNullException.ThrowIfNull(result);

        var items = result.Messages
            .Select(ToFriendlyItem)
            .DistinctBy(item => item.DeduplicationKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return Localize(BuildText(heading, correctionInstruction, items), localization);
    }

    /// <summary>
    /// Same pipeline for CII issues, except that the correction instruction is fixed rather than a
    /// parameter.
    /// </summary>
    public static string Build(
        CiiValidationResult result,
        string heading = "The electronic invoice is not valid",
        LocalizationService? localization = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        var items = result.Issues
            .Select(ToFriendlyItem)
            .DistinctBy(item => item.DeduplicationKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return Localize(BuildText(heading, "Correct the following information and click Finalize again.", items), localization);
    }

    /// <summary>
    /// An explicit service takes precedence over LocalizationService.Active. If neither is
    /// available, or Text returns null, the untranslated English text is returned unchanged.
    /// </summary>
    private static string Localize(string text, LocalizationService? localization) =>
        (localization ?? LocalizationService.Active)?.Text(text) ?? text;

    private static string BuildText(
        string heading,
        string correctionInstruction,
        IReadOnlyCollection<FriendlyItem> items)
    {
        var builder = new StringBuilder();
        builder.AppendLine(heading);
        builder.AppendLine();
        builder.AppendLine(correctionInstruction);

        // Items are sorted by section rank and then by IsError descending, so true comes before
        // false. GroupBy keeps first-seen key order and element order, so sections come out in
        // rank order with errors before warnings inside each.
        foreach (var section in items
                     .OrderBy(item => SectionOrder(item.Section))
                     .ThenByDescending(item => item.IsError)
                     .GroupBy(item => item.Section))
        {
            builder.AppendLine();
            builder.AppendLine(section.Key);

            foreach (var item in section)
            {
                // Errors are marked with a bullet and warnings with a warning sign; the fix hint
                // is indented one level further and skipped when blank.
                builder.AppendLine($"  {(item.IsError ? "•" : "⚠")} {item.Message}");
                if (!string.IsNullOrWhiteSpace(item.HowToFix))
                    builder.AppendLine($"    How to fix: {item.HowToFix}");
            }
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static FriendlyItem ToFriendlyItem(ValidationMessage message)
    {
        var section = SectionForBusinessMessage(message);
        var text = FriendlyBusinessText(message);
        var fix = FixForBusinessMessage(message, section);
        // The key uses the raw rule id plus the friendly text, so different original messages that
        // map to the same friendly sentence merge.
        var key = $"{section}|{message.Rule}|{text}";
        return new FriendlyItem(section, text, fix, message.Severity == ValidationSeverity.Error, key);
    }

    private static FriendlyItem ToFriendlyItem(CiiValidationIssue issue)
    {
        var section = SectionForCiiIssue(issue);
        var text = FriendlyCiiText(issue);
        var fix = FixForCiiIssue(issue, section);
        var key = $"{section}|{issue.RuleId}|{text}";
        return new FriendlyItem(section, text, fix, issue.Severity == CiiValidationSeverity.Error, key);
    }

    /// <summary>
    /// Checks run top to bottom and the first match wins; a null field or rule is treated as empty
    /// so the Contains and StartsWith calls have a string to work on.
    /// </summary>
    private static string SectionForBusinessMessage(ValidationMessage message)
    {
        var field = message.Field ?? string.Empty;
        var rule = message.Rule ?? string.Empty;
        var text = message.Message;

        // Checked before the Buyer test below, since a BuyerReference field also contains "Buyer"
        // and would otherwise be filed under Customer.
        if (field.Contains("BuyerReference", StringComparison.OrdinalIgnoreCase))
            return "Invoice";
        // Company matches also come from message wording ("company", "supplier") and from rules
        // BR-CO-26 and CII-SELLER-STREET, whatever the field says.
        if (field.Contains("Seller", StringComparison.OrdinalIgnoreCase) ||
            field.Contains("Iban", StringComparison.OrdinalIgnoreCase) ||
            field.Contains("Bic", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("company", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("supplier", StringComparison.OrdinalIgnoreCase) ||
            rule == "BR-CO-26" || rule == "CII-SELLER-STREET")
            return "Company";
        if (field.Contains("Buyer", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("customer", StringComparison.OrdinalIgnoreCase) ||
            rule == "BR-07" || rule == "CII-BUYER-STREET" || rule == "CII-BUYER-VAT-ID")
            return "Customer";
        // A message whose text begins "Line ", or whose rule starts with BR-AE, BR-IC or BR-E,
        // counts as a line problem even when the field names no line.
        if (field.Contains("Lines", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("Line ", StringComparison.OrdinalIgnoreCase) ||
            rule.StartsWith("BR-AE", StringComparison.OrdinalIgnoreCase) ||
            rule.StartsWith("BR-IC", StringComparison.OrdinalIgnoreCase) ||
            rule.StartsWith("BR-E", StringComparison.OrdinalIgnoreCase))
            return "Invoice lines";
        // The "BR-CO-1" prefix catches every rule id beginning that way, such as BR-CO-10 or
        // BR-CO-15; any remaining message mentioning "total" also lands here.
        if (rule.StartsWith("BR-CO-1", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("total", StringComparison.OrdinalIgnoreCase))
            return "Totals";
        return "Invoice";
    }

    /// <summary>
    /// CII variant of the mapping with the same first-match-wins order; unlike the business mapping
    /// it can return "Electronic invoice" for XML, schema and Schematron issues.
    /// </summary>
    private static string SectionForCiiIssue(CiiValidationIssue issue)
    {
        var field = issue.Field;
        var rule = issue.RuleId;
        var text = issue.Message;

        if (field.Contains("Seller", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("seller", StringComparison.OrdinalIgnoreCase) ||
            rule == "BR-06" || rule == "BR-CO-26")
            return "Company";
        if (field.Contains("Buyer", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("buyer", StringComparison.OrdinalIgnoreCase) ||
            rule == "BR-07")
            return "Customer";
        // This test precedes the Totals test, so a field naming both Line and Amount is filed
        // under Invoice lines. The BR-2 prefix covers every rule id beginning that way, such as
        // BR-21 to BR-29.
        if (field.Contains("Line", StringComparison.OrdinalIgnoreCase) ||
            field.Contains("TradeProduct", StringComparison.OrdinalIgnoreCase) ||
            field.Contains("BilledQuantity", StringComparison.OrdinalIgnoreCase) ||
            rule.StartsWith("BR-2", StringComparison.OrdinalIgnoreCase) ||
            rule == "BR-16" || rule == "CII-LINE-TOTAL" || rule == "CII-LINE-ID-DUPLICATE")
            return "Invoice lines";
        if (field.Contains("MonetarySummation", StringComparison.OrdinalIgnoreCase) ||
            field.Contains("Amount", StringComparison.OrdinalIgnoreCase) ||
            rule.StartsWith("BR-CO-1", StringComparison.OrdinalIgnoreCase) ||
            rule.StartsWith("CII-TOTAL", StringComparison.OrdinalIgnoreCase))
            return "Totals";
        // Structural checks on the generated XML; an issue with one of these rules reaches here
        // only if its field and message matched no earlier section.
        if (rule.StartsWith("CII-XML", StringComparison.OrdinalIgnoreCase) ||
            rule.StartsWith("CII-XSD", StringComparison.OrdinalIgnoreCase) ||
            rule.StartsWith("CII-SCHEMATRON", StringComparison.OrdinalIgnoreCase) ||
            rule == "CII-ROOT" || rule == "CII-ROOT-MISSING" ||
            rule == "CII-TRANSACTION" || rule == "CII-R74")
            return "Electronic invoice";
        return "Invoice";
    }

    /// <summary>
    /// Known rule ids get fixed wording. For the line rules, AddLinePrefix carries over the "Line
    /// n" prefix from the original message, and any other rule falls back to the trimmed original
    /// message.
    /// </summary>
    private static string FriendlyBusinessText(ValidationMessage m) =>
        m.Rule switch
        {
            "BR-07" => "No customer has been selected.",
            "BR-16" => "The invoice has no invoice lines.",
            "BR-25" => AddLinePrefix(m.Message, "A line has no description."),
            "BR-23" => AddLinePrefix(m.Message, "A line has no unit."),
            "BR-27" => AddLinePrefix(m.Message, "A line has an invalid unit price."),
            "BR-CO-26" => "The company VAT number or tax number is missing.",
            "CII-SELLER-STREET" => "The company street is missing.",
            "CII-BUYER-STREET" => "The customer street is missing.",
            "CII-BUYER-VAT-ID" => "The customer VAT number is missing.",
            "CII-IBAN-MISSING" => "The company IBAN is missing.",
            "CII-IBAN-FORMAT" => "The company IBAN has an invalid format.",
            "CII-BIC-FORMAT" => "The company BIC has an invalid format.",
            _ => m.Message.Trim()
        };

    /// <summary>
    /// Line-related CII rules take their line number from the issue's field through LineAware
    /// rather than from the message text.
    /// </summary>
    private static string FriendlyCiiText(CiiValidationIssue issue) =>
        issue.RuleId switch
        {
            "BR-02" => "The invoice number is missing from the electronic invoice.",
            "BR-03" => "The invoice date is missing or invalid.",
            "BR-05" => "The invoice currency is missing or invalid.",
            "BR-06" => "The company name is missing.",
            "BR-07" => "The customer name is missing.",
            "BR-16" => "The electronic invoice has no invoice lines.",
            "BR-21" => "An invoice line has no valid line number.",
            "BR-22" => LineAware(issue, "An invoice line has an invalid quantity."),
            "BR-23" => LineAware(issue, "An invoice line has no unit."),
            "BR-25" => LineAware(issue, "An invoice line has no description."),
            "BR-26" => LineAware(issue, "An invoice line has no valid net price."),
            "BR-29" => LineAware(issue, "An invoice line has no valid net amount."),
            "BR-CO-10" => "The line total does not match the sum of the invoice lines.",
            "BR-CO-15" => "The invoice total does not equal the net amount plus VAT.",
            "BR-CO-16" => "The amount due is inconsistent with the invoice total.",
            "CII-LINE-TOTAL" => LineAware(issue, "An invoice line total does not match quantity multiplied by price."),
            "CII-LINE-ID-DUPLICATE" => "An invoice line number is used more than once.",
            "CII-CURRENCY" => "The currency must be a three-letter code, for example EUR.",
            "CII-XML-EMPTY" => "No electronic invoice XML was generated.",
            "CII-XML-PARSE" => "The generated electronic invoice XML is malformed.",
            "CII-R74" => "The generated electronic invoice contains an empty XML element.",
            "CII-XSD" => "The generated electronic invoice does not match the required XML structure.",
            "CII-SCHEMATRON-RUN" => "The electronic invoice rules could not be checked.",
            _ => issue.Message.Trim()
        };

    /// <summary>
    /// The hint depends on the section only; the InvoiceNumber arm is reached only for the Invoice
    /// section, since SectionForBusinessMessage never yields Electronic invoice.
    /// </summary>
    private static string FixForBusinessMessage(ValidationMessage message, string section) =>
        section switch
        {
            "Company" => "Open Company setup, complete the missing or invalid field, and save.",
            "Customer" => "Open Customers, select this customer, complete the missing or invalid field, and save.",
            "Invoice lines" => "Return to the invoice lines and correct the indicated line.",
            "Totals" => "Review the quantities, prices, discounts and VAT on the invoice lines.",
            _ when message.Field == "InvoiceNumber" => "Check the invoice numbering in Company setup.",
            _ => "Correct the indicated field on the invoice."
        };

    /// <summary>
    /// The four technical rules get one fixed hint whatever their section; CII-XML-EMPTY is not
    /// among them and, when filed under Electronic invoice, gets that section's hint.
    /// </summary>
    private static string FixForCiiIssue(CiiValidationIssue issue, string section) =>
        issue.RuleId is "CII-XSD" or "CII-SCHEMATRON-RUN" or "CII-XML-PARSE" or "CII-R74"
            ? "No invoice was finalised. Review the invoice data and try again; if the problem remains, report it as a technical issue."
            : section switch
            {
                "Company" => "Open Company setup, complete the missing or invalid field, and save.",
                "Customer" => "Open Customers, select this customer, complete the missing or invalid field, and save.",
                "Invoice lines" => "Return to the invoice lines and correct the indicated line.",
                "Totals" => "Review the quantities, prices, discounts and VAT on the invoice lines.",
                "Electronic invoice" => "Correct the invoice data and click Finalize again.",
                _ => "Correct the indicated field on the invoice and click Finalize again."
            };

    private static string AddLinePrefix(string original, string fallback)
    {
        var separator = original.IndexOf(':');
        return separator > 0 && original.StartsWith("Line ", StringComparison.OrdinalIgnoreCase)
            ? original[..separator] + ": " + fallback
            : fallback;
    }

    private static string LineAware(CiiValidationIssue issue, string fallback)
    {
        const string prefix = "Line ";
        var start = issue.Field.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return fallback;
        var digits = new string(issue.Field[(start + prefix.Length)..].TakeWhile(char.IsDigit).ToArray());
        return digits.Length > 0 ? $"Line {digits}: {fallback}" : fallback;
    }

    /// <summary>
    /// Rank used by BuildText to order the groups; any unrecognised section sorts last with 10.
    /// </summary>
    private static int SectionOrder(string section) =>
        section switch
        {
            "Company" => 0,
            "Customer" => 1,
            "Invoice" => 2,
            "Invoice lines" => 3,
            "Totals" => 4,
            "Electronic invoice" => 5,
            _ => 10
        };

    /// <summary>
    /// IsError drives the marker and the errors-first ordering; DeduplicationKey is used only by
    /// the Build overloads.
    /// </summary>
    private sealed record FriendlyItem(
        string Section,
        string Message,
        string HowToFix,
        bool IsError,
        string DeduplicationKey);
}
