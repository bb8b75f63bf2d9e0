/*
 * Checks an invoice for XRechnung output in two stages. Validate runs the general invoice checks
 * and then adds German-specific requirements on the domain model. ValidateGeneratedXml inspects
 * the produced UBL XML for required elements. Both stages gather messages in a list and return
 * them as a ValidationResult instead of throwing, except that a null invoice throws.
 * ValidateGeneratedXml stops early on empty, unparseable or non-Invoice input, because every later
 * element lookup assumes a UBL Invoice root.
 */
using System.Xml;
using System.Xml.Linq;
using ZugferdApp.Core.Domain;

namespace ZugferdApp.Core.Validation;

public static class XRechnungValidator
{
    /// <summary>
    /// The generated value is trimmed and then compared ordinally with this string, so any
    /// difference in case or suffix fails BT-24.
    /// </summary>
    private const string XRechnungCustomizationId =
        "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";

    public static ValidationResult Validate(
        Invoice invoice,
        Func<string, bool>? isInvoiceNumberUnique = null)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // The general checks are reused with false as the third argument. Their messages are
        // copied into a mutable list so the rules below can add to it and remove from it.
        var messages = InvoiceValidator
            .Validate(invoice, isInvoiceNumberUnique, false)
            .Messages
            .ToList();

        // A whitespace-only value counts as missing here, as in every check of this method.
        if (string.IsNullOrWhiteSpace(invoice.BuyerReference))
        {
            Error(
                messages,
                nameof(Invoice.BuyerReference),
                "Enter the buyer reference. For a public authority this is the Leitweg-ID.",
                "BR-DE-15");
        }

        if (string.IsNullOrWhiteSpace(invoice.Seller.Email))
        {
            Error(
                messages,
                "Seller",
                "Enter the company email address before creating an XRechnung.",
                "BR-DE-7");
        }

        if (string.IsNullOrWhiteSpace(invoice.Seller.Phone))
        {
            Error(
                messages,
                "Seller",
                "Enter the company phone number before creating an XRechnung.",
                "BR-DE-6");
        }

        if (string.IsNullOrWhiteSpace(invoice.Buyer.Email))
        {
            Error(
                messages,
                "Buyer",
                "Enter the customer email address before creating an XRechnung.",
                "BT-49");
        }

        if (string.IsNullOrWhiteSpace(invoice.Iban))
        {
            // With a blank IBAN, any base-check message with rule CII-BANK-DETAILS is dropped, so
            // the same gap is reported once as BT-84. Messages for other rules stay.
            messages.RemoveAll(message => message.Rule == "CII-BANK-DETAILS");
            Error(
                messages,
                nameof(Invoice.Iban),
                "Enter the company IBAN before creating an XRechnung.",
                "BT-84");
        }

        return new ValidationResult(messages);
    }

    public static ValidationResult ValidateGeneratedXml(string xml)
    {
        var messages = new List<ValidationMessage>();
        // Empty or whitespace-only input yields a single XR-XML-EMPTY error, and no further checks
        // run.
        if (string.IsNullOrWhiteSpace(xml))
        {
            Error(messages, "XML", "No XRechnung XML was generated.", "XR-XML-EMPTY");
            return new ValidationResult(messages);
        }

        XDocument document;
        try
        {
            document = XDocument.Parse(xml, LoadOptions.None);
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            // Only XmlException and InvalidOperationException become an XR-XML-PARSE message
            // carrying the parser's text. Any other exception propagates to the caller.
            Error(
                messages,
                "XML",
                $"The generated XRechnung XML is not well formed: {exception.Message}",
                "XR-XML-PARSE");
            return new ValidationResult(messages);
        }

        var invoiceNs = (XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        var cac = (XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        var cbc = (XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        var root = document.Root;
        // A document without a root gives null, which also fails this comparison, so root is
        // non-null after this block. A root named Invoice in any other namespace is rejected too.
        if (root?.Name != invoiceNs + "Invoice")
        {
            Error(
                messages,
                "XML",
                "The generated document is not a UBL 2.1 Invoice.",
                "XR-UBL-ROOT");
            return new ValidationResult(messages);
        }

        // Only direct children of the root are looked up. Each check below runs independently, so
        // one pass can accumulate several messages.
        Require(
            root.Element(cbc + "CustomizationID"),
            XRechnungCustomizationId,
            "CustomizationID",
            "The XRechnung 3.0 customization identifier is missing.",
            "BT-24",
            messages);
        RequireText(
            root.Element(cbc + "ProfileID"),
            "ProfileID",
            "The business process identifier is missing.",
            "BT-23",
            messages);
        RequireText(
            root.Element(cbc + "ID"),
            "ID",
            "The invoice number is missing from the generated XML.",
            "BT-1",
            messages);
        RequireText(
            root.Element(cbc + "IssueDate"),
            "IssueDate",
            "The invoice date is missing from the generated XML.",
            "BT-2",
            messages);
        RequireText(
            root.Element(cbc + "DocumentCurrencyCode"),
            "DocumentCurrencyCode",
            "The invoice currency is missing from the generated XML.",
            "BT-5",
            messages);
        RequireText(
            root.Element(cbc + "BuyerReference"),
            "BuyerReference",
            "The buyer reference is missing from the generated XML.",
            "BR-DE-15",
            messages);

        // The null-conditional chain yields null if AccountingSupplierParty, Party or EndpointID
        // is absent, and RequireEndpoint reports that the same way as an empty element.
        RequireEndpoint(
            root.Element(cac + "AccountingSupplierParty")
                ?.Element(cac + "Party")?
                .Element(cbc + "EndpointID"),
            "AccountingSupplierParty/Party/EndpointID",
            "The seller electronic address is missing from the generated XML.",
            "BT-34",
            messages);
        RequireEndpoint(
            root.Element(cac + "AccountingCustomerParty")
                ?.Element(cac + "Party")?
                .Element(cbc + "EndpointID"),
            "AccountingCustomerParty/Party/EndpointID",
            "The buyer electronic address is missing from the generated XML.",
            "BT-49",
            messages);
        // BR-16 needs at least one InvoiceLine directly under the root; InvoiceLine elements
        // nested deeper are not counted.
        if (!root.Elements(cac + "InvoiceLine").Any())
        {
            Error(
                messages,
                "InvoiceLine",
                "The generated XML has no invoice lines.",
                "BR-16");
        }

        return new ValidationResult(messages);
    }

    private static void Require(
        XElement? element,
        string expected,
        string field,
        string message,
        string rule,
        ICollection<ValidationMessage> messages)
    {
        // A missing element gives null, which never equals expected. Surrounding whitespace is
        // ignored, but any inner difference fails.
        if (!string.Equals(element?.Value.Trim(), expected, StringComparison.Ordinal))
        {
            Error(messages, field, message, rule);
        }
    }

    private static void RequireText(
        XElement? element,
        string field,
        string message,
        string rule,
        ICollection<ValidationMessage> messages)
    {
        // Value is the concatenated text of all descendants, so an element holding only whitespace
        // or empty children fails.
        if (string.IsNullOrWhiteSpace(element?.Value))
        {
            Error(messages, field, message, rule);
        }
    }

    private static void RequireEndpoint(
        XElement? element,
        string field,
        string message,
        string rule,
        ICollection<ValidationMessage> messages)
    {
        // An endpoint passes only if both its text and its schemeID attribute are non-blank. For
        // example, an EndpointID with an address but no schemeID attribute still fails.
        if (string.IsNullOrWhiteSpace(element?.Value) ||
            string.IsNullOrWhiteSpace((string?)element?.Attribute("schemeID")))
        {
            Error(messages, field, message, rule);
        }
    }

    /// <summary>
    /// Every message this class adds goes through here and has Error severity.
    /// </summary>
    private static void Error(
        ICollection<ValidationMessage> messages,
        string field,
        string message,
        string rule) =>
        messages.Add(new ValidationMessage(
            ValidationSeverity.Error,
            field,
            message,
            rule));
}
