// Replaces the unserved ZUGFeRD-csharp package (s2industries.ZUGFeRD): writes and reads OASIS UBL 2.1
// Invoice and CreditNote documents as XRechnung uses them.
using System.Xml.Linq;
using static s2industries.ZUGFeRD.Xml;

namespace s2industries.ZUGFeRD;

/// <summary>
/// Converts an InvoiceDescriptor to a UBL 2.1 Invoice or CreditNote XDocument and back. Write picks
/// the root, line and quantity element names from whether the type is CreditNote, and Read picks
/// them from the root's local name. Write builds everything through the Xml helpers Text and Group,
/// which return null for unset values, so optional elements are left out rather than written empty.
/// Read looks up children by local name only, so any namespace prefix is accepted. Parties go
/// through WriteParty and ReadParty, and ReadParty adds tax registrations to the list it is handed
/// instead of returning them.
/// </summary>
internal static class UblFormat
{
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    public static XDocument Write(InvoiceDescriptor d, Profile profile)
    {
        var credit = d.Type == InvoiceType.CreditNote;
        var kind = credit ? "CreditNote" : "Invoice";
        XNamespace ns = $"urn:oasis:names:specification:ubl:schema:xsd:{kind}-2";
        var currency = d.Currency.ToString();
        XElement? Money(XName name, decimal? value) => Text(name, Amount(value), new XAttribute("currencyID", currency));
        var dueDate = d.PaymentTerms.Select(t => t.DueDate).FirstOrDefault(date => date is not null);
        var terms = string.Join(" ", d.PaymentTerms.Select(t => t.Description).Where(t => !string.IsNullOrWhiteSpace(t)));

        var root = new XElement(ns + kind,
            new XAttribute(XNamespace.Xmlns + "cac", Cac),
            new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
            new XElement(Cbc + "CustomizationID", profile == Profile.XRechnung
                ? "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0"
                : "urn:cen.eu:en16931:2017"),
            Text(Cbc + "ProfileID", d.BusinessProcess),
            new XElement(Cbc + "ID", d.InvoiceNo),
            Text(Cbc + "IssueDate", Day(d.InvoiceDate)),
            credit ? null : Text(Cbc + "DueDate", Day(dueDate)),
            new XElement(Cbc + kind + "TypeCode", (int)d.Type),
            d.Notes.Where(n => !string.IsNullOrWhiteSpace(n.Content))
                .Select(n => new XElement(Cbc + "Note", n.SubjectCode is { } code ? $"#{code}#{n.Content}" : n.Content)),
            new XElement(Cbc + "DocumentCurrencyCode", currency),
            Text(Cbc + "BuyerReference", d.ReferenceOrderNo),
            Group(Cac + "InvoicePeriod", Text(Cbc + "StartDate", Day(d.BillingPeriodStart)), Text(Cbc + "EndDate", Day(d.BillingPeriodEnd))),
            d.BuyerOrderReferencedDocument is { } order
                ? new XElement(Cac + "OrderReference", new XElement(Cbc + "ID", order.ID), Text(Cbc + "IssueDate", Day(order.IssueDateTime)))
                : null,
            d.ContractReferencedDocument is { } contract
                ? new XElement(Cac + "ContractDocumentReference", new XElement(Cbc + "ID", contract.ID), Text(Cbc + "IssueDate", Day(contract.IssueDateTime)))
                : null,
            WriteParty(Cac + "AccountingSupplierParty", d.Seller, d.SellerContact, d.SellerElectronicAddress, d.SellerTaxRegistration),
            WriteParty(Cac + "AccountingCustomerParty", d.Buyer, d.BuyerContact, d.BuyerElectronicAddress, d.BuyerTaxRegistration),
            Group(Cac + "Delivery", Text(Cbc + "ActualDeliveryDate", Day(d.ActualDeliveryDate))),
            d.PaymentMeans is { } means
                ? new XElement(Cac + "PaymentMeans",
                    new XElement(Cbc + "PaymentMeansCode", (int)means),
                    Text(Cbc + "PaymentID", d.PaymentReference),
                    d.CreditorBankAccounts.Take(1).Select(account => Group(Cac + "PayeeFinancialAccount",
                        Text(Cbc + "ID", account.IBAN),
                        Text(Cbc + "Name", account.Name),
                        Group(Cac + "FinancialInstitutionBranch", Text(Cbc + "ID", account.BIC), Text(Cbc + "Name", account.BankName)))))
                : Group(Cac + "PaymentMeans", Text(Cbc + "PaymentID", d.PaymentReference)),
            Group(Cac + "PaymentTerms", Text(Cbc + "Note", terms)),
            new XElement(Cac + "TaxTotal",
                Money(Cbc + "TaxAmount", d.TaxTotalAmount ?? d.Taxes.Sum(t => t.TaxAmount)),
                d.Taxes.Select(tax => new XElement(Cac + "TaxSubtotal",
                    Money(Cbc + "TaxableAmount", tax.BasisAmount),
                    Money(Cbc + "TaxAmount", tax.TaxAmount),
                    TaxCategory(Cac + "TaxCategory", tax.CategoryCode, tax.Percent, tax.ExemptionReasonCode, tax.ExemptionReason)))),
            new XElement(Cac + "LegalMonetaryTotal",
                Money(Cbc + "LineExtensionAmount", d.LineTotalAmount),
                Money(Cbc + "TaxExclusiveAmount", d.TaxBasisAmount),
                Money(Cbc + "TaxInclusiveAmount", d.GrandTotalAmount),
                Money(Cbc + "AllowanceTotalAmount", d.AllowanceTotalAmount),
                Money(Cbc + "ChargeTotalAmount", d.ChargeTotalAmount),
                Money(Cbc + "PrepaidAmount", d.TotalPrepaidAmount),
                Money(Cbc + "PayableRoundingAmount", d.RoundingAmount),
                Money(Cbc + "PayableAmount", d.DuePayableAmount)),
            d.TradeLineItems.Select(item => new XElement(Cac + kind + "Line",
                new XElement(Cbc + "ID", item.LineID),
                new XElement(Cbc + (credit ? "CreditedQuantity" : "InvoicedQuantity"), new XAttribute("unitCode", item.UnitCode), Number(item.BilledQuantity)),
                Money(Cbc + "LineExtensionAmount", item.LineTotalAmount),
                item.SpecifiedTradeAllowances.Select(a => new XElement(Cac + "AllowanceCharge",
                    new XElement(Cbc + "ChargeIndicator", "false"),
                    Text(Cbc + "AllowanceChargeReason", a.Reason),
                    Text(Cbc + "MultiplierFactorNumeric", Number(a.ChargePercentage)),
                    Money(Cbc + "Amount", a.ActualAmount),
                    Money(Cbc + "BaseAmount", a.BasisAmount))),
                new XElement(Cac + "Item",
                    Text(Cbc + "Description", item.Description),
                    new XElement(Cbc + "Name", item.Name),
                    Group(Cac + "SellersItemIdentification", Text(Cbc + "ID", item.SellerAssignedID)),
                    TaxCategory(Cac + "ClassifiedTaxCategory", item.TaxCategoryCode, item.TaxPercent, item.TaxExemptionReasonCode, item.TaxExemptionReason)),
                Group(Cac + "Price", Money(Cbc + "PriceAmount", item.NetUnitPrice)))));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    private static string? Day(DateTime? date) => date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private static XElement TaxCategory(XName name, TaxCategoryCodes category, decimal percent, TaxExemptionReasonCodes? code, string? reason)
        => new(name,
            new XElement(Cbc + "ID", category),
            new XElement(Cbc + "Percent", Number(percent)),
            Text(Cbc + "TaxExemptionReasonCode", code is { } c ? Codes.Of(c) : null),
            Text(Cbc + "TaxExemptionReason", reason),
            new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT")));

    private static XElement? WriteParty(XName name, Party? party, Contact? contact, ElectronicAddress? address, List<TaxRegistration> registrations)
    {
        if (party is null)
        {
            return null;
        }
        return new XElement(name, new XElement(Cac + "Party",
            address is null ? null : Text(Cbc + "EndpointID", address.Address, new XAttribute("schemeID", address.ElectronicAddressSchemeID)),
            Group(Cac + "PartyName", Text(Cbc + "Name", party.SpecifiedLegalOrganization?.TradingBusinessName)),
            new XElement(Cac + "PostalAddress",
                Text(Cbc + "StreetName", party.Street),
                Text(Cbc + "CityName", party.City),
                Text(Cbc + "PostalZone", party.Postcode),
                new XElement(Cac + "Country", new XElement(Cbc + "IdentificationCode", party.Country))),
            registrations.Select(r => new XElement(Cac + "PartyTaxScheme",
                new XElement(Cbc + "CompanyID", r.No),
                new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", r.SchemeID == TaxRegistrationSchemeID.VA ? "VAT" : "FC")))),
            new XElement(Cac + "PartyLegalEntity", new XElement(Cbc + "RegistrationName", party.Name)),
            contact is null ? null : Group(Cac + "Contact",
                Text(Cbc + "Name", contact.Name),
                Text(Cbc + "Telephone", contact.PhoneNo),
                Text(Cbc + "ElectronicMail", contact.EmailAddress))));
    }

    public static InvoiceDescriptor Read(XElement root)
    {
        var credit = root.Name.LocalName == "CreditNote";
        DateTime? DayAt(XElement? element) => Date(Value(element), "yyyy-MM-dd");
        var d = new InvoiceDescriptor
        {
            InvoiceNo = Value(At(root, "ID")) ?? string.Empty,
            InvoiceDate = DayAt(At(root, "IssueDate")),
            Type = Codes.Parse(Value(At(root, credit ? "CreditNoteTypeCode" : "InvoiceTypeCode")), credit ? InvoiceType.CreditNote : InvoiceType.Invoice),
            BusinessProcess = Value(At(root, "ProfileID")),
            Currency = Codes.Parse(Value(At(root, "DocumentCurrencyCode")), CurrencyCodes.EUR),
            ReferenceOrderNo = Value(At(root, "BuyerReference")),
            BillingPeriodStart = DayAt(At(root, "InvoicePeriod", "StartDate")),
            BillingPeriodEnd = DayAt(At(root, "InvoicePeriod", "EndDate")),
            ActualDeliveryDate = DayAt(At(root, "Delivery", "ActualDeliveryDate")),
            PaymentReference = Value(At(root, "PaymentMeans", "PaymentID")),
        };
        foreach (var note in All(root, "Note").Select(Value).OfType<string>())
        {
            var parts = note.Split('#', 3);
            d.Notes.Add(parts.Length == 3 && parts[0].Length == 0 && Codes.ParseOrNull<SubjectCodes>(parts[1]) is { } code
                ? new Note(parts[2], code)
                : new Note(note));
        }
        if (Value(At(root, "OrderReference", "ID")) is { } order)
        {
            d.SetBuyerOrderReferenceDocument(order, DayAt(At(root, "OrderReference", "IssueDate")));
        }
        if (Value(At(root, "ContractDocumentReference", "ID")) is { } contract)
        {
            d.SetContractReferencedDocument(contract, DayAt(At(root, "ContractDocumentReference", "IssueDate")));
        }

        (d.Seller, d.SellerContact, d.SellerElectronicAddress) = ReadParty(At(root, "AccountingSupplierParty", "Party"), d.SellerTaxRegistration);
        (d.Buyer, d.BuyerContact, d.BuyerElectronicAddress) = ReadParty(At(root, "AccountingCustomerParty", "Party"), d.BuyerTaxRegistration);

        var means = At(root, "PaymentMeans");
        if (Value(At(means, "PaymentMeansCode")) is { } meansCode)
        {
            d.PaymentMeans = Codes.Parse(meansCode, PaymentMeansTypeCodes.SEPACreditTransfer);
        }
        if (At(means, "PayeeFinancialAccount") is { } account && Value(At(account, "ID")) is { } iban)
        {
            d.AddCreditorFinancialAccount(iban, Value(At(account, "FinancialInstitutionBranch", "ID")), null, null,
                Value(At(account, "FinancialInstitutionBranch", "Name")), Value(At(account, "Name")));
        }
        var dueDate = DayAt(At(root, "DueDate"));
        var terms = Value(At(root, "PaymentTerms", "Note"));
        if (dueDate is not null || terms is not null)
        {
            d.AddTradePaymentTerms(terms, dueDate);
        }

        foreach (var subtotal in All(At(root, "TaxTotal"), "TaxSubtotal"))
        {
            var category = At(subtotal, "TaxCategory");
            d.AddApplicableTradeTax(Decimal(At(subtotal, "TaxableAmount")) ?? 0m, Decimal(At(category, "Percent")) ?? 0m,
                Decimal(At(subtotal, "TaxAmount")) ?? 0m, TaxTypes.VAT, Codes.Parse(Value(At(category, "ID")), TaxCategoryCodes.S), null,
                Codes.ParseOrNull<TaxExemptionReasonCodes>(Value(At(category, "TaxExemptionReasonCode"))), Value(At(category, "TaxExemptionReason")));
        }
        var total = At(root, "LegalMonetaryTotal");
        d.SetTotals(Decimal(At(total, "LineExtensionAmount")), Decimal(At(total, "ChargeTotalAmount")), Decimal(At(total, "AllowanceTotalAmount")),
            Decimal(At(total, "TaxExclusiveAmount")), Decimal(At(root, "TaxTotal", "TaxAmount")), Decimal(At(total, "TaxInclusiveAmount")),
            Decimal(At(total, "PrepaidAmount")), Decimal(At(total, "PayableAmount")), Decimal(At(total, "PayableRoundingAmount")));

        foreach (var line in All(root, credit ? "CreditNoteLine" : "InvoiceLine"))
        {
            var itemElement = At(line, "Item");
            var category = At(itemElement, "ClassifiedTaxCategory");
            var quantity = At(line, credit ? "CreditedQuantity" : "InvoicedQuantity");
            var item = d.AddTradeLineItem(Value(At(line, "ID")) ?? string.Empty, Value(At(itemElement, "Name")) ?? string.Empty,
                Decimal(At(line, "Price", "PriceAmount")), Codes.Parse((string?)quantity?.Attribute("unitCode"), QuantityCodes.C62),
                Value(At(itemElement, "Description")), null, null, Decimal(quantity) ?? 0m, Decimal(At(line, "LineExtensionAmount")),
                TaxTypes.VAT, Codes.Parse(Value(At(category, "ID")), TaxCategoryCodes.S), Decimal(At(category, "Percent")) ?? 0m,
                null, null, Value(At(itemElement, "SellersItemIdentification", "ID")), null, null, null, null, null, null, null, null);
            item.TaxExemptionReason = Value(At(category, "TaxExemptionReason"));
            item.TaxExemptionReasonCode = Codes.ParseOrNull<TaxExemptionReasonCodes>(Value(At(category, "TaxExemptionReasonCode")));
            foreach (var allowance in All(line, "AllowanceCharge"))
            {
                item.AddSpecifiedTradeAllowance(d.Currency, Decimal(At(allowance, "BaseAmount")), Decimal(At(allowance, "Amount")) ?? 0m,
                    Decimal(At(allowance, "MultiplierFactorNumeric")), Value(At(allowance, "AllowanceChargeReason")));
            }
        }
        return d;
    }

    private static (Party?, Contact?, ElectronicAddress?) ReadParty(XElement? element, List<TaxRegistration> registrations)
    {
        if (element is null)
        {
            return (null, null, null);
        }
        var address = At(element, "PostalAddress");
        var party = new Party
        {
            Name = Value(At(element, "PartyLegalEntity", "RegistrationName")) ?? Value(At(element, "PartyName", "Name")) ?? string.Empty,
            Street = Value(At(address, "StreetName")) ?? string.Empty,
            City = Value(At(address, "CityName")) ?? string.Empty,
            Postcode = Value(At(address, "PostalZone")) ?? string.Empty,
            Country = Codes.Parse(Value(At(address, "Country", "IdentificationCode")), CountryCodes.DE),
            SpecifiedLegalOrganization = Value(At(element, "PartyName", "Name")) is { } trading
                ? new LegalOrganization { TradingBusinessName = trading }
                : null,
        };
        var contactElement = At(element, "Contact");
        var contact = contactElement is null ? null : new Contact
        {
            Name = Value(At(contactElement, "Name")),
            PhoneNo = Value(At(contactElement, "Telephone")),
            EmailAddress = Value(At(contactElement, "ElectronicMail")),
        };
        var endpoint = At(element, "EndpointID");
        var electronic = Value(endpoint) is { } value
            ? new ElectronicAddress(value, Codes.Parse((string?)endpoint!.Attribute("schemeID"), ElectronicAddressSchemeIdentifiers.EM))
            : null;
        foreach (var scheme in All(element, "PartyTaxScheme"))
        {
            if (Value(At(scheme, "CompanyID")) is { } no)
            {
                registrations.Add(new TaxRegistration(no, Value(At(scheme, "TaxScheme", "ID")) == "VAT" ? TaxRegistrationSchemeID.VA : TaxRegistrationSchemeID.FC));
            }
        }
        return (party, contact, electronic);
    }
}
