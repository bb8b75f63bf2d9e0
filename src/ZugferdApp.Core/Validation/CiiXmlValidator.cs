/*
 * Checks a generated UN/CEFACT Cross Industry Invoice XML string and returns every finding as a
 * list of issues instead of throwing. Validate parses the text once with DTDs prohibited and runs
 * the built-in checks on the parsed tree: root and namespace, mandatory header fields, invoice
 * lines, monetary totals and empty elements. Then, only when the constructor loaded them, it
 * re-reads the raw string for XSD validation and runs the compiled Schematron stylesheet, whose
 * SVRL output ParseSvrl turns into issues. The schema set and transform are built once in the
 * constructor and only read afterwards. Issues accumulate in one list in the order the checks run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Xsl;

namespace ZugferdApp.Core.Validation;

/// <summary>
/// Validates a generated CII XML document directly: structure, mandatory business
/// terms and arithmetic consistency.
/// </summary>
public sealed class CiiXmlValidator
{
    /// <summary>
    /// The root element must be in this namespace. The ram namespace holds the business elements
    /// below it, and the udt namespace holds the date string.
    /// </summary>
    private const string CiiNamespace = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private const string RamNamespace = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private const string UdtNamespace = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    private const string SvrlNamespace = "http://purl.oclc.org/dsdl/svrl";

    /// <summary>
    /// Null when no usable XSD path was given; Validate then skips the XSD step.
    /// </summary>
    private readonly XmlSchemaSet? _schemas;
    /// <summary>
    /// Null when no stylesheet path was given; Validate then skips the Schematron step.
    /// </summary>
    private readonly XslCompiledTransform? _schematronTransform;

    /// <summary>
    /// Creates a validator. Both external resources are optional so the complete
    /// built-in structure and consistency checks remain available offline.
    /// </summary>
    /// <param name="xsdFiles">CII XSD files to load, root schema first when known.</param>
    /// <param name="schematronXsltFile">Compiled CII Schematron XSLT stylesheet producing SVRL.</param>
    public CiiXmlValidator(IEnumerable<string>? xsdFiles = null, string? schematronXsltFile = null)
    {
        // Blank and whitespace-only paths are dropped first, so passing only blank paths is the
        // same as passing none, and no schema set is built.
        _schemas = (xsdFiles ?? Array.Empty<string>()).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray() is { Length: > 0 } files
            ? LoadSchemas(files)
            : null;

        if (!string.IsNullOrWhiteSpace(schematronXsltFile))
        {
            // A stylesheet path that is given but missing fails construction at once, not later
            // during Validate.
            if (!File.Exists(schematronXsltFile))
            {
                throw new FileNotFoundException("The Schematron XSLT file was not found.", schematronXsltFile);
            }

            _schematronTransform = new XslCompiledTransform(enableDebug: false);
            // The stylesheet may not use the document() function or embedded script.
            var settings = new XsltSettings(enableDocumentFunction: false, enableScript: false);
            // The stylesheet file is read with the same reader settings as invoices, so a DOCTYPE
            // in it raises XmlException during construction.
            using var reader = XmlReader.Create(schematronXsltFile, CreateSecureReaderSettings());
            _schematronTransform.Load(reader, settings, new XmlUrlResolver());
        }
    }

    public CiiValidationResult Validate(string xml)
    {
        var issues = new List<CiiValidationIssue>();

        // Null, empty or whitespace-only input yields exactly one issue, and no other check runs.
        if (string.IsNullOrWhiteSpace(xml))
        {
            issues.Add(CiiValidationIssue.Error("CII-XML-EMPTY", "XML", "No XML content was generated.", "A non-empty CII XML document", "Empty"));
            return new CiiValidationResult(issues);
        }

        XDocument document;
        try
        {
            // Malformed text, or any DOCTYPE (prohibited by the reader settings), raises
            // XmlException here. That becomes one CII-XML-PARSE issue and ends validation, so the
            // XSD and Schematron steps never see unparsable input.
            document = LoadSecurely(xml);
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            issues.Add(CiiValidationIssue.Error("CII-XML-PARSE", "XML", "The generated XML could not be parsed.", "Well-formed XML", exception.Message));
            return new CiiValidationResult(issues);
        }

        // The built-in checks always run, even with XSD or Schematron configured, so one missing
        // element can be reported both here and by a later step.
        RunBasicCiiChecks(document, issues);

        if (_schemas is not null)
        {
            // Works on the original string, so line and position numbers in XSD issues point into
            // that text.
            RunXsdValidation(xml, issues);
        }

        if (_schematronTransform is not null)
        {
            RunSchematronValidation(xml, issues);
        }

        return new CiiValidationResult(issues);
    }

    /// <summary>
    /// Parses SVRL output from a compiled Schematron stylesheet. The parser is deliberately
    /// independent from the XSLT engine so it can be reused with any conformant SVRL producer.
    /// </summary>
    public static IReadOnlyList<CiiValidationIssue> ParseSvrl(string svrlXml)
    {
        // Blank SVRL gives an empty list. Non-blank malformed SVRL throws XmlException from
        // LoadSecurely; RunSchematronValidation catches it.
        if (string.IsNullOrWhiteSpace(svrlXml))
        {
            return Array.Empty<CiiValidationIssue>();
        }

        var document = LoadSecurely(svrlXml);
        XNamespace svrl = SvrlNamespace;
        var issues = new List<CiiValidationIssue>();

        // Every failed-assert becomes an issue. ParseSvrlIssue keeps it an Error unless its role
        // or flag says warning.
        foreach (var failure in document.Descendants(svrl + "failed-assert"))
        {
            issues.Add(ParseSvrlIssue(failure, CiiValidationSeverity.Error));
        }

        // A successful-report is kept only when its role or flag is "warning" or "warn", ignoring
        // case; other reports are dropped. All failed-asserts are listed before any report,
        // regardless of their order in the SVRL.
        foreach (var report in document.Descendants(svrl + "successful-report"))
        {
            var role = ((string?)report.Attribute("role") ?? string.Empty).Trim();
            var flag = ((string?)report.Attribute("flag") ?? string.Empty).Trim();
            if (IsWarning(role) || IsWarning(flag))
            {
                issues.Add(ParseSvrlIssue(report, CiiValidationSeverity.Warning));
            }
        }

        return issues;
    }

    private static XmlSchemaSet LoadSchemas(IEnumerable<string> xsdFiles)
    {
        // Duplicates are removed ignoring case, so "Invoice.xsd" and "invoice.xsd" load only once.
        var files = xsdFiles
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var schemas = new XmlSchemaSet { XmlResolver = new XmlUrlResolver() };
        foreach (var file in files)
        {
            // Any missing file aborts construction with FileNotFoundException.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("A CII XSD file was not found.", file);
            }

            using var reader = XmlReader.Create(file, CreateSecureReaderSettings());
            // A null target namespace makes the set take the namespace from each schema's own
            // targetNamespace.
            schemas.Add(targetNamespace: null, reader);
        }

        // Compile resolves references between the loaded schemas once. Schema errors surface here,
        // during construction, rather than per invoice.
        schemas.Compile();
        return schemas;
    }

    private void RunXsdValidation(string xml, ICollection<CiiValidationIssue> issues)
    {
        var settings = CreateSecureReaderSettings();
        settings.Schemas = _schemas;
        settings.ValidationType = ValidationType.Schema;
        // Without ReportValidationWarnings, schema warnings would never reach the handler, and
        // only errors would become issues.
        settings.ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema
                                   | XmlSchemaValidationFlags.ProcessSchemaLocation
                                   | XmlSchemaValidationFlags.ReportValidationWarnings;
        // The handler appends to the caller's list. With a handler attached, schema violations do
        // not throw; only well-formedness problems reach the catch below.
        settings.ValidationEventHandler += (_, args) =>
        {
            var severity = args.Severity == XmlSeverityType.Warning
                ? CiiValidationSeverity.Warning
                : CiiValidationSeverity.Error;

            // args.Exception can be null, and BuildLineReference then falls back to "XML" as the
            // location.
            issues.Add(new CiiValidationIssue(
                RuleId: "CII-XSD",
                Severity: severity,
                Field: BuildLineReference(args.Exception),
                Message: args.Message));
        };

        try
        {
            using var stringReader = new StringReader(xml);
            using var reader = XmlReader.Create(stringReader, settings);
            // Reading to the end drives the validation; issues arrive through the handler as nodes
            // are read.
            while (reader.Read())
            {
                // The event handler receives schema messages while the document is traversed.
            }
        }
        catch (XmlException exception)
        {
            // A well-formedness error stops traversal. Issues already collected stay, and this one
            // is added after them.
            issues.Add(CiiValidationIssue.Error("CII-XSD-READ", BuildLineReference(exception), exception.Message));
        }
    }

    private void RunSchematronValidation(string xml, ICollection<CiiValidationIssue> issues)
    {
        try
        {
            // The input is parsed again with DTDs prohibited, separately from the XDocument used
            // by the built-in checks.
            using var input = XmlReader.Create(new StringReader(xml), CreateSecureReaderSettings());
            using var output = new StringWriter(CultureInfo.InvariantCulture);
            using var writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = false, Indent = true });
            _schematronTransform!.Transform(input, writer);
            // Flush pushes any buffered SVRL into the StringWriter before ToString. The writer is
            // only disposed at the end of the block, so without this the parsed output could be
            // truncated.
            writer.Flush();

            foreach (var issue in ParseSvrl(output.ToString()))
            {
                issues.Add(issue);
            }
        }
        catch (Exception exception) when (exception is XsltException or XmlException or InvalidOperationException)
        {
            // Transform or SVRL parse failures become one issue. Exception types other than the
            // three caught ones propagate out of Validate.
            issues.Add(CiiValidationIssue.Error("CII-SCHEMATRON-RUN", "Schematron", "The Schematron validation could not be executed.", "A valid SVRL validation result", exception.Message));
        }
    }

    private static void RunBasicCiiChecks(XDocument document, ICollection<CiiValidationIssue> issues)
    {
        var root = document.Root;
        // Without a root element, none of the following checks can run.
        if (root is null)
        {
            issues.Add(CiiValidationIssue.Error("CII-ROOT-MISSING", "XML", "The XML document has no root element."));
            return;
        }

        // Both the local name and the namespace must match. A wrong root stops every further
        // built-in check.
        if (root.Name.LocalName != "CrossIndustryInvoice" || root.Name.NamespaceName != CiiNamespace)
        {
            issues.Add(CiiValidationIssue.Error("CII-ROOT", root.Name.ToString(), "The root element is not a UN/CEFACT CrossIndustryInvoice.", "{urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100}CrossIndustryInvoice", root.Name.ToString()));
            return;
        }

        XNamespace cii = CiiNamespace;
        XNamespace ram = RamNamespace;
        XNamespace udt = UdtNamespace;

        // Each step is null-conditional, so a missing ancestor element also reads as a missing
        // identifier. This records an issue but does not stop the checks.
        var profileId = root.Element(cii + "ExchangedDocumentContext")?
            .Element(ram + "GuidelineSpecifiedDocumentContextParameter")?
            .Element(ram + "ID")?.Value.Trim();
        if (string.IsNullOrWhiteSpace(profileId))
        {
            issues.Add(CiiValidationIssue.Error("CII-PROFILE-ID", "ExchangedDocumentContext/GuidelineSpecifiedDocumentContextParameter/ID", "The CII profile or guideline identifier is missing."));
        }

        var exchangedDocument = root.Element(cii + "ExchangedDocument");
        RequireText(exchangedDocument?.Element(ram + "ID"), "BR-02", "ExchangedDocument/ID", "The invoice number is missing.", issues);
        // RequireText returns the trimmed text or null. The code list is only checked when a value
        // exists, and an unlisted code is a warning, not an error.
        var typeCode = RequireText(exchangedDocument?.Element(ram + "TypeCode"), "BR-04", "ExchangedDocument/TypeCode", "The invoice type code is missing.", issues);
        if (!string.IsNullOrWhiteSpace(typeCode) && typeCode is not ("380" or "381" or "384" or "389"))
        {
            issues.Add(CiiValidationIssue.Warning("CII-TYPE-CODE", "ExchangedDocument/TypeCode", "The document uses an uncommon invoice type code.", "380, 381, 384 or 389", typeCode));
        }

        ValidateDate102(exchangedDocument?.Element(ram + "IssueDateTime")?.Element(udt + "DateTimeString"), "BR-03", "ExchangedDocument/IssueDateTime/DateTimeString", issues);

        var transaction = root.Element(cii + "SupplyChainTradeTransaction");
        // Without the transaction, the party, currency, line, total and empty-element checks are
        // all skipped.
        if (transaction is null)
        {
            issues.Add(CiiValidationIssue.Error("CII-TRANSACTION", "SupplyChainTradeTransaction", "The supply-chain trade transaction is missing."));
            return;
        }

        var agreement = transaction.Element(ram + "ApplicableHeaderTradeAgreement");
        RequireText(agreement?.Element(ram + "SellerTradeParty")?.Element(ram + "Name"), "BR-06", "SellerTradeParty/Name", "The seller name is missing.", issues);
        RequireText(agreement?.Element(ram + "BuyerTradeParty")?.Element(ram + "Name"), "BR-07", "BuyerTradeParty/Name", "The buyer name is missing.", issues);

        var settlement = transaction.Element(ram + "ApplicableHeaderTradeSettlement");
        var currency = RequireText(settlement?.Element(ram + "InvoiceCurrencyCode"), "BR-05", "ApplicableHeaderTradeSettlement/InvoiceCurrencyCode", "The invoice currency is missing.", issues);
        // "EU" or "EU1" is rejected. char.IsLetter also accepts lower-case and non-Latin letters,
        // so "eur" passes.
        if (!string.IsNullOrWhiteSpace(currency) && (currency.Length != 3 || !currency.All(char.IsLetter)))
        {
            issues.Add(CiiValidationIssue.Error("CII-CURRENCY", "InvoiceCurrencyCode", "The invoice currency must be a three-letter alphabetic code.", "For example EUR", currency));
        }

        CheckLines(transaction, ram, issues);
        CheckTotals(transaction, ram, issues);
        // The empty-element scan covers the whole document, not just the transaction, but is only
        // reached when the transaction exists.
        CheckNoEmptyElements(document, issues);
    }

    private static void CheckLines(XElement transaction, XNamespace ram, ICollection<CiiValidationIssue> issues)
    {
        // Only line items that are direct children of the transaction are counted.
        var lines = transaction.Elements(ram + "IncludedSupplyChainTradeLineItem").ToArray();
        if (lines.Length == 0)
        {
            issues.Add(CiiValidationIssue.Error("BR-16", "IncludedSupplyChainTradeLineItem", "The invoice contains no invoice lines."));
            return;
        }

        // IDs compare ignoring case, so "A1" and "a1" count as duplicates. Blank IDs are never
        // added, so each blank one yields BR-21 rather than a duplicate issue.
        var seenLineIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            var lineId = line.Element(ram + "AssociatedDocumentLineDocument")?.Element(ram + "LineID")?.Value.Trim();
            if (string.IsNullOrWhiteSpace(lineId))
            {
                issues.Add(CiiValidationIssue.Error("BR-21", "AssociatedDocumentLineDocument/LineID", "An invoice line has no line identifier."));
            }
            else if (!seenLineIds.Add(lineId))
            {
                issues.Add(CiiValidationIssue.Error("CII-LINE-ID-DUPLICATE", "AssociatedDocumentLineDocument/LineID", "An invoice line identifier is duplicated.", "A unique line identifier", lineId));
            }

            var name = line.Element(ram + "SpecifiedTradeProduct")?.Element(ram + "Name")?.Value.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                issues.Add(CiiValidationIssue.Error("BR-25", $"Line {lineId ?? "?"}/SpecifiedTradeProduct/Name", "An invoice line has no item name."));
            }

            var quantityElement = line.Element(ram + "SpecifiedLineTradeDelivery")?.Element(ram + "BilledQuantity");
            // TryDecimal allows only a leading sign and a decimal point. Surrounding spaces,
            // thousands separators or an exponent make the value count as non-numeric.
            if (!TryDecimal(quantityElement?.Value, out var quantity))
            {
                issues.Add(CiiValidationIssue.Error("BR-22", $"Line {lineId ?? "?"}/BilledQuantity", "The billed quantity is missing or is not numeric."));
            }

            // Checked even when BilledQuantity itself is absent, so a missing quantity element
            // yields both BR-22 and BR-23.
            if (string.IsNullOrWhiteSpace((string?)quantityElement?.Attribute("unitCode")))
            {
                issues.Add(CiiValidationIssue.Error("BR-23", $"Line {lineId ?? "?"}/BilledQuantity/@unitCode", "The billed quantity has no unit code."));
            }

            var priceElement = line.Element(ram + "SpecifiedLineTradeAgreement")
                ?.Element(ram + "NetPriceProductTradePrice")
                ?.Element(ram + "ChargeAmount");
            if (!TryDecimal(priceElement?.Value, out var price))
            {
                issues.Add(CiiValidationIssue.Error("BR-26", $"Line {lineId ?? "?"}/NetPriceProductTradePrice/ChargeAmount", "The net item price is missing or is not numeric."));
            }

            var lineTotalElement = line.Element(ram + "SpecifiedLineTradeSettlement")
                ?.Element(ram + "SpecifiedTradeSettlementLineMonetarySummation")
                ?.Element(ram + "LineTotalAmount");
            if (!TryDecimal(lineTotalElement?.Value, out var lineTotal))
            {
                issues.Add(CiiValidationIssue.Error("BR-29", $"Line {lineId ?? "?"}/LineTotalAmount", "The invoice line net amount is missing or is not numeric."));
            }
            else if (TryDecimal(quantityElement?.Value, out quantity) && TryDecimal(priceElement?.Value, out price))
            {
                var priceSettlement = line.Element(ram + "SpecifiedLineTradeSettlement");
                // Any allowance or charge on the line settlement skips the arithmetic check, since
                // the line total may then differ from quantity times price.
                var hasPriceAdjustment = priceSettlement?.Elements(ram + "SpecifiedTradeAllowanceCharge").Any() == true;
                var basisQuantityElement = line.Element(ram + "SpecifiedLineTradeAgreement")?.Element(ram + "NetPriceProductTradePrice")?.Element(ram + "BasisQuantity");
                var basisQuantity = 1m;
                // The basis quantity defaults to 1. A zero or unparsable value also keeps 1, so
                // the division below never divides by zero.
                if (basisQuantityElement is not null && TryDecimal(basisQuantityElement.Value, out var parsedBasisQuantity) && parsedBasisQuantity != 0m)
                {
                    basisQuantity = parsedBasisQuantity;
                }
                if (!hasPriceAdjustment)
                {
                    // Example: quantity 3, price 4.99, basis 10 gives 1.497, rounded to 1.50.
                    // Midpoints round away from zero, so 0.125 becomes 0.13.
                    var expected = decimal.Round(quantity * price / basisQuantity, 2, MidpointRounding.AwayFromZero);
                    if (!AmountEqual(expected, lineTotal))
                    {
                        issues.Add(CiiValidationIssue.Error("CII-LINE-TOTAL", $"Line {lineId ?? "?"}/LineTotalAmount", "The line net amount does not match quantity multiplied by net price.", expected.ToString("0.00", CultureInfo.InvariantCulture), lineTotal.ToString("0.00", CultureInfo.InvariantCulture)));
                    }
                }
            }
        }
    }

    private static void CheckTotals(XElement transaction, XNamespace ram, ICollection<CiiValidationIssue> issues)
    {
        var settlement = transaction.Element(ram + "ApplicableHeaderTradeSettlement");
        var totals = settlement?.Element(ram + "SpecifiedTradeSettlementHeaderMonetarySummation");
        if (totals is null)
        {
            issues.Add(CiiValidationIssue.Error("CII-TOTALS", "SpecifiedTradeSettlementHeaderMonetarySummation", "The invoice monetary totals are missing."));
            return;
        }

        // Sums only line totals that parse; unparsable or missing ones count as zero and were
        // already reported as BR-29. Example: lines of 37.50 and 12.00 give 49.50. A reported
        // 49.52 passes the tolerance, but 49.53 fails.
        var lineTotal = transaction.Elements(ram + "IncludedSupplyChainTradeLineItem")
            .Select(line => line.Element(ram + "SpecifiedLineTradeSettlement")?.Element(ram + "SpecifiedTradeSettlementLineMonetarySummation")?.Element(ram + "LineTotalAmount")?.Value)
            .Where(value => TryDecimal(value, out _))
            .Sum(value => { TryDecimal(value, out var parsed); return parsed; });

        // A missing or unparsable header line total skips this check without adding an issue.
        if (TryDecimal(totals.Element(ram + "LineTotalAmount")?.Value, out var reportedLineTotal) && !AmountEqual(lineTotal, reportedLineTotal))
        {
            issues.Add(CiiValidationIssue.Error("BR-CO-10", "SpecifiedTradeSettlementHeaderMonetarySummation/LineTotalAmount", "The invoice line net total does not equal the sum of the invoice lines.", lineTotal.ToString("0.00", CultureInfo.InvariantCulture), reportedLineTotal.ToString("0.00", CultureInfo.InvariantCulture)));
        }

        // Adds the CalculatedAmount of each ApplicableTradeTax directly under the settlement;
        // unparsable amounts are ignored.
        var taxTotal = settlement?.Elements(ram + "ApplicableTradeTax")
            .Select(tax => tax.Element(ram + "CalculatedAmount")?.Value)
            .Where(value => TryDecimal(value, out _))
            .Sum(value => { TryDecimal(value, out var parsed); return parsed; }) ?? 0m;

        var taxBasisValue = totals.Element(ram + "TaxBasisTotalAmount")?.Value;
        var grandTotalValue = totals.Element(ram + "GrandTotalAmount")?.Value;
        // Example: tax basis 100.00 plus tax 19.00 expects a grand total of 119.00, and 119.02
        // would still pass.
        if (TryDecimal(taxBasisValue, out var taxBasis) && TryDecimal(grandTotalValue, out var grandTotal))
        {
            var expectedGrandTotal = decimal.Round(taxBasis + taxTotal, 2, MidpointRounding.AwayFromZero);
            if (!AmountEqual(expectedGrandTotal, grandTotal))
            {
                issues.Add(CiiValidationIssue.Error("BR-CO-15", "SpecifiedTradeSettlementHeaderMonetarySummation/GrandTotalAmount", "The invoice total including VAT does not equal the tax basis plus VAT.", expectedGrandTotal.ToString("0.00", CultureInfo.InvariantCulture), grandTotal.ToString("0.00", CultureInfo.InvariantCulture)));
            }
        }

        var dueValue = totals.Element(ram + "DuePayableAmount")?.Value;
        if (TryDecimal(grandTotalValue, out var payableGrandTotal) && TryDecimal(dueValue, out var due))
        {
            // decimal.TryParse sets the result to zero on failure, so an absent prepaid or
            // rounding amount counts as 0. Example: 119.00 - 20.00 + 0.01 expects 99.01 due.
            TryDecimal(totals.Element(ram + "TotalPrepaidAmount")?.Value, out var prepaid);
            TryDecimal(totals.Element(ram + "RoundingAmount")?.Value, out var rounding);
            var expectedDue = decimal.Round(payableGrandTotal - prepaid + rounding, 2, MidpointRounding.AwayFromZero);

            if (!AmountEqual(expectedDue, due))
            {
                issues.Add(CiiValidationIssue.Error("BR-CO-16", "SpecifiedTradeSettlementHeaderMonetarySummation/DuePayableAmount", "The amount due is inconsistent with the invoice total, prepayments and rounding.", expectedDue.ToString("0.00", CultureInfo.InvariantCulture), due.ToString("0.00", CultureInfo.InvariantCulture)));
            }
        }
    }

    private static void CheckNoEmptyElements(XDocument document, ICollection<CiiValidationIssue> issues)
    {
        // Flags every element with no child elements and whitespace-only text, including ones that
        // carry only attributes.
        foreach (var element in document.Descendants().Where(element => !element.HasElements && string.IsNullOrWhiteSpace(element.Value)))
        {
            issues.Add(CiiValidationIssue.Error("CII-R74", BuildElementPath(element), "The generated CII XML contains an empty element. Empty elements should be omitted."));
        }
    }

    /// <summary>
    /// Trims the text. Returns null and records the issue when the element is absent or blank;
    /// callers use the returned value for further checks.
    /// </summary>
    private static string? RequireText(XElement? element, string ruleId, string field, string message, ICollection<CiiValidationIssue> issues)
    {
        var value = element?.Value.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            issues.Add(CiiValidationIssue.Error(ruleId, field, message));
            return null;
        }
        return value;
    }

    private static void ValidateDate102(XElement? element, string ruleId, string field, ICollection<CiiValidationIssue> issues)
    {
        // A missing element and a malformed one produce different messages under the same rule ID.
        if (element is null)
        {
            issues.Add(CiiValidationIssue.Error(ruleId, field, "The invoice issue date is missing."));
            return;
        }

        var format = (string?)element.Attribute("format");
        var value = element.Value.Trim();
        // The format attribute must be exactly "102", compared ordinally; a missing attribute
        // fails too. The value must be a real calendar day in yyyyMMdd, so eight digits naming a
        // nonexistent day are rejected.
        if (!string.Equals(format, "102", StringComparison.Ordinal) || !DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            issues.Add(CiiValidationIssue.Error(ruleId, field, "The date must use UN/CEFACT format 102 (yyyyMMdd).", "format=\"102\" and a valid yyyyMMdd date", $"format=\"{format}\", value=\"{value}\""));
        }
    }

    private static CiiValidationIssue ParseSvrlIssue(XElement element, CiiValidationSeverity defaultSeverity)
    {
        XNamespace svrl = SvrlNamespace;
        var role = ((string?)element.Attribute("role") ?? string.Empty).Trim();
        var flag = ((string?)element.Attribute("flag") ?? string.Empty).Trim();
        // A warning role or flag overrides the default severity. Otherwise the caller's default
        // applies: Error for asserts, Warning for reports.
        var severity = IsWarning(role) || IsWarning(flag) ? CiiValidationSeverity.Warning : defaultSeverity;
        // The rule ID is taken from the id attribute, then the flag, then the fixed fallback.
        var rule = ((string?)element.Attribute("id") ?? ((string?)element.Attribute("flag")) ?? "CII-SCHEMATRON").Trim();
        var location = ((string?)element.Attribute("location") ?? "Schematron").Trim();
        // Joins the trimmed text of every svrl:text descendant with single spaces; blank pieces
        // are skipped before joining.
        var text = string.Join(" ", element.Descendants(svrl + "text").Select(text => text.Value.Trim()).Where(text => text.Length > 0)).Trim();
        if (text.Length == 0)
        {
            text = "A Schematron rule failed.";
        }
        return new CiiValidationIssue(rule, severity, location, text);
    }

    private static bool IsWarning(string value) => value.Equals("warning", StringComparison.OrdinalIgnoreCase) || value.Equals("warn", StringComparison.OrdinalIgnoreCase);

    private static XDocument LoadSecurely(string xml)
    {
        using var stringReader = new StringReader(xml);
        using var reader = XmlReader.Create(stringReader, CreateSecureReaderSettings());
        // PreserveWhitespace keeps whitespace text nodes, and SetLineInfo records element
        // positions while loading.
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
    }

    private static XmlReaderSettings CreateSecureReaderSettings()
    {
        // DTDs are rejected with XmlException, nothing external is resolved, and entity expansion
        // is limited to zero characters. A fresh instance is returned on each call, so
        // RunXsdValidation can add schemas and a handler without affecting other readers.
        return new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = false,
            IgnoreWhitespace = false,
            MaxCharactersFromEntities = 0,
        };
    }

    private static bool TryDecimal(string? value, out decimal result)
        => decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// Amounts within two cents count as equal: 10.00 and 10.02 match, 10.00 and 10.03 do not.
    /// </summary>
    private static bool AmountEqual(decimal first, decimal second)
        => decimal.Abs(first - second) <= 0.02m;

    /// <summary>
    /// The schema exception may be null, and a line number of 0 means no position is known; both
    /// give "XML".
    /// </summary>
    private static string BuildLineReference(XmlSchemaException? exception)
        => exception is { LineNumber: > 0 } ? $"Line {exception.LineNumber}, position {exception.LinePosition}" : "XML";

    private static string BuildLineReference(XmlException exception)
        => exception.LineNumber > 0 ? $"Line {exception.LineNumber}, position {exception.LinePosition}" : "XML";

    private static string BuildElementPath(XElement element)
    {
        // Uses local names only, without namespaces or sibling indexes, so repeated siblings
        // produce the same path, e.g. "/CrossIndustryInvoice/SupplyChainTradeTransaction/…".
        var parts = element.AncestorsAndSelf().Reverse().Select(current => current.Name.LocalName);
        return "/" + string.Join("/", parts);
    }
}
