// Replaces the unserved ZUGFeRD-csharp package (s2industries.ZUGFeRD): writes and reads UN/CEFACT CII
// (rsm:CrossIndustryInvoice) as ZUGFeRD 2.3 / Factur-X and XRechnung use it.
using System.Xml.Linq;
using static s2industries.ZUGFeRD.Xml;

namespace s2industries.ZUGFeRD;

internal static class CiiFormat
{
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    private static readonly XNamespace Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

    /// <summary>
    /// Any profile other than XRechnung gets the Basic guideline ID in this stub, whereas the
    /// library gives each profile its own identifier (Comfort, for instance, is written as plain EN
    /// 16931).
    /// </summary>
    public static string GuidelineId(Profile profile) => profile == Profile.XRechnung
        ? "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0"
        : "urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic";

    public static XDocument Write(InvoiceDescriptor d, Profile profile)
    {
        var currency = d.Currency.ToString();
        var root = new XElement(Rsm + "CrossIndustryInvoice",
            new XAttribute(XNamespace.Xmlns + "rsm", Rsm),
            new XAttribute(XNamespace.Xmlns + "qdt", Qdt),
            new XAttribute(XNamespace.Xmlns + "ram", Ram),
            new XAttribute(XNamespace.Xmlns + "udt", Udt),
            new XElement(Rsm + "ExchangedDocumentContext",
                Group(Ram + "BusinessProcessSpecifiedDocumentContextParameter", Text(Ram + "ID", d.BusinessProcess)),
                new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter", new XElement(Ram + "ID", GuidelineId(profile)))),
            new XElement(Rsm + "ExchangedDocument",
                new XElement(Ram + "ID", d.InvoiceNo),
                new XElement(Ram + "TypeCode", (int)d.Type),
                Group(Ram + "IssueDateTime", DateString(Udt, d.InvoiceDate)),
                d.Notes.Where(n => !string.IsNullOrWhiteSpace(n.Content)).Select(n => new XElement(Ram + "IncludedNote",
                    new XElement(Ram + "Content", n.Content),
                    Text(Ram + "SubjectCode", n.SubjectCode?.ToString())))),
            new XElement(Rsm + "SupplyChainTradeTransaction",
                d.TradeLineItems.Select(item => WriteLine(item)),
                new XElement(Ram + "ApplicableHeaderTradeAgreement",
                    Text(Ram + "BuyerReference", d.ReferenceOrderNo),
                    WriteParty(Ram + "SellerTradeParty", d.Seller, d.SellerContact, d.SellerElectronicAddress, d.SellerTaxRegistration),
                    WriteParty(Ram + "BuyerTradeParty", d.Buyer, d.BuyerContact, d.BuyerElectronicAddress, d.BuyerTaxRegistration),
                    WriteReference(Ram + "BuyerOrderReferencedDocument", d.BuyerOrderReferencedDocument),
                    WriteReference(Ram + "ContractReferencedDocument", d.ContractReferencedDocument)),
                Group(Ram + "ApplicableHeaderTradeDelivery",
                    Group(Ram + "ActualDeliverySupplyChainEvent", Group(Ram + "OccurrenceDateTime", DateString(Udt, d.ActualDeliveryDate)))),
                new XElement(Ram + "ApplicableHeaderTradeSettlement",
                    Text(Ram + "PaymentReference", d.PaymentReference),
                    new XElement(Ram + "InvoiceCurrencyCode", currency),
                    d.PaymentMeans is { } means
                        ? new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans",
                            new XElement(Ram + "TypeCode", (int)means),
                            d.CreditorBankAccounts.Take(1).Select(account => new object?[]
                            {
                                Group(Ram + "PayeePartyCreditorFinancialAccount", Text(Ram + "IBANID", account.IBAN), Text(Ram + "AccountName", account.Name)),
                                Group(Ram + "PayeeSpecifiedCreditorFinancialInstitution", Text(Ram + "BICID", account.BIC), Text(Ram + "Name", account.BankName)),
                            }))
                        : null,
                    d.Taxes.Select(tax => new XElement(Ram + "ApplicableTradeTax",
                        new XElement(Ram + "CalculatedAmount", Amount(tax.TaxAmount)),
                        new XElement(Ram + "TypeCode", tax.TypeCode),
                        Text(Ram + "ExemptionReason", tax.ExemptionReason),
                        new XElement(Ram + "BasisAmount", Amount(tax.BasisAmount)),
                        new XElement(Ram + "CategoryCode", tax.CategoryCode),
                        Text(Ram + "ExemptionReasonCode", tax.ExemptionReasonCode is { } code ? Codes.Of(code) : null),
                        new XElement(Ram + "RateApplicablePercent", Number(tax.Percent)))),
                    Group(Ram + "BillingSpecifiedPeriod",
                        Group(Ram + "StartDateTime", DateString(Udt, d.BillingPeriodStart)),
                        Group(Ram + "EndDateTime", DateString(Udt, d.BillingPeriodEnd))),
                    d.PaymentTerms.Select(terms => Group(Ram + "SpecifiedTradePaymentTerms",
                        Text(Ram + "Description", terms.Description),
                        Group(Ram + "DueDateDateTime", DateString(Udt, terms.DueDate)))),
                    new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",
                        Text(Ram + "LineTotalAmount", Amount(d.LineTotalAmount)),
                        Text(Ram + "ChargeTotalAmount", Amount(d.ChargeTotalAmount)),
                        Text(Ram + "AllowanceTotalAmount", Amount(d.AllowanceTotalAmount)),
                        Text(Ram + "TaxBasisTotalAmount", Amount(d.TaxBasisAmount)),
                        Text(Ram + "TaxTotalAmount", Amount(d.TaxTotalAmount), new XAttribute("currencyID", currency)),
                        Text(Ram + "RoundingAmount", Amount(d.RoundingAmount)),
                        Text(Ram + "GrandTotalAmount", Amount(d.GrandTotalAmount)),
                        Text(Ram + "TotalPrepaidAmount", Amount(d.TotalPrepaidAmount)),
                        Text(Ram + "DuePayableAmount", Amount(d.DuePayableAmount))))));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    private static XElement? DateString(XNamespace ns, DateTime? date)
        => date is { } value ? new XElement(ns + "DateTimeString", new XAttribute("format", "102"), value.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)) : null;

    private static XElement WriteLine(TradeLineItem item) => new(Ram + "IncludedSupplyChainTradeLineItem",
        new XElement(Ram + "AssociatedDocumentLineDocument", new XElement(Ram + "LineID", item.LineID)),
        new XElement(Ram + "SpecifiedTradeProduct",
            Text(Ram + "SellerAssignedID", item.SellerAssignedID),
            new XElement(Ram + "Name", item.Name),
            Text(Ram + "Description", item.Description)),
        new XElement(Ram + "SpecifiedLineTradeAgreement",
            Group(Ram + "NetPriceProductTradePrice", Text(Ram + "ChargeAmount", Number(item.NetUnitPrice)))),
        new XElement(Ram + "SpecifiedLineTradeDelivery",
            new XElement(Ram + "BilledQuantity", new XAttribute("unitCode", item.UnitCode), Number(item.BilledQuantity))),
        new XElement(Ram + "SpecifiedLineTradeSettlement",
            new XElement(Ram + "ApplicableTradeTax",
                new XElement(Ram + "TypeCode", item.TaxType),
                Text(Ram + "ExemptionReason", item.TaxExemptionReason),
                new XElement(Ram + "CategoryCode", item.TaxCategoryCode),
                Text(Ram + "ExemptionReasonCode", item.TaxExemptionReasonCode is { } code ? Codes.Of(code) : null),
                new XElement(Ram + "RateApplicablePercent", Number(item.TaxPercent))),
            item.SpecifiedTradeAllowances.Select(a => new XElement(Ram + "SpecifiedTradeAllowanceCharge",
                new XElement(Ram + "ChargeIndicator", new XElement(Udt + "Indicator", "false")),
                Text(Ram + "CalculationPercent", Number(a.ChargePercentage)),
                Text(Ram + "BasisAmount", Amount(a.BasisAmount)),
                new XElement(Ram + "ActualAmount", Amount(a.ActualAmount)),
                Text(Ram + "Reason", a.Reason))),
            Group(Ram + "SpecifiedTradeSettlementLineMonetarySummation", Text(Ram + "LineTotalAmount", Amount(item.LineTotalAmount)))));

    private static XElement? WriteParty(XName name, Party? party, Contact? contact, ElectronicAddress? address, List<TaxRegistration> registrations)
    {
        if (party is null)
        {
            return null;
        }
        return new XElement(name,
            new XElement(Ram + "Name", party.Name),
            Group(Ram + "SpecifiedLegalOrganization", Text(Ram + "TradingBusinessName", party.SpecifiedLegalOrganization?.TradingBusinessName)),
            contact is null ? null : Group(Ram + "DefinedTradeContact",
                Text(Ram + "PersonName", contact.Name),
                Text(Ram + "DepartmentName", contact.OrgUnit),
                Group(Ram + "TelephoneUniversalCommunication", Text(Ram + "CompleteNumber", contact.PhoneNo)),
                Group(Ram + "FaxUniversalCommunication", Text(Ram + "CompleteNumber", contact.FaxNo)),
                Group(Ram + "EmailURIUniversalCommunication", Text(Ram + "URIID", contact.EmailAddress))),
            new XElement(Ram + "PostalTradeAddress",
                Text(Ram + "PostcodeCode", party.Postcode),
                Text(Ram + "LineOne", party.Street),
                Text(Ram + "CityName", party.City),
                new XElement(Ram + "CountryID", party.Country)),
            address is null ? null : Group(Ram + "URIUniversalCommunication",
                Text(Ram + "URIID", address.Address, new XAttribute("schemeID", address.ElectronicAddressSchemeID))),
            registrations.Select(r => new XElement(Ram + "SpecifiedTaxRegistration",
                new XElement(Ram + "ID", new XAttribute("schemeID", r.SchemeID), r.No))));
    }

    private static XElement? WriteReference(XName name, ReferencedDocument? document) => document is null ? null
        : new XElement(name,
            new XElement(Ram + "IssuerAssignedID", document.ID),
            Group(Ram + "FormattedIssueDateTime", DateString(Qdt, document.IssueDateTime)));

    public static InvoiceDescriptor Read(XElement root)
    {
        var document = At(root, "ExchangedDocument");
        var transaction = At(root, "SupplyChainTradeTransaction");
        var agreement = At(transaction, "ApplicableHeaderTradeAgreement");
        var settlement = At(transaction, "ApplicableHeaderTradeSettlement");
        var d = new InvoiceDescriptor
        {
            InvoiceNo = Value(At(document, "ID")) ?? string.Empty,
            Type = Codes.Parse(Value(At(document, "TypeCode")), InvoiceType.Invoice),
            InvoiceDate = ReadDate(At(document, "IssueDateTime")),
            BusinessProcess = Value(At(root, "ExchangedDocumentContext", "BusinessProcessSpecifiedDocumentContextParameter", "ID")),
            ReferenceOrderNo = Value(At(agreement, "BuyerReference")),
            ActualDeliveryDate = ReadDate(At(transaction, "ApplicableHeaderTradeDelivery", "ActualDeliverySupplyChainEvent", "OccurrenceDateTime")),
            PaymentReference = Value(At(settlement, "PaymentReference")),
            Currency = Codes.Parse(Value(At(settlement, "InvoiceCurrencyCode")), CurrencyCodes.EUR),
            BillingPeriodStart = ReadDate(At(settlement, "BillingSpecifiedPeriod", "StartDateTime")),
            BillingPeriodEnd = ReadDate(At(settlement, "BillingSpecifiedPeriod", "EndDateTime")),
            BuyerOrderReferencedDocument = ReadReference(At(agreement, "BuyerOrderReferencedDocument")),
            ContractReferencedDocument = ReadReference(At(agreement, "ContractReferencedDocument")),
        };
        foreach (var note in All(document, "IncludedNote"))
        {
            d.Notes.Add(new Note(Value(At(note, "Content")) ?? string.Empty, Codes.ParseOrNull<SubjectCodes>(Value(At(note, "SubjectCode")))));
        }

        (d.Seller, d.SellerContact, d.SellerElectronicAddress) = ReadParty(At(agreement, "SellerTradeParty"), d.SellerTaxRegistration);
        (d.Buyer, d.BuyerContact, d.BuyerElectronicAddress) = ReadParty(At(agreement, "BuyerTradeParty"), d.BuyerTaxRegistration);

        if (At(settlement, "SpecifiedTradeSettlementPaymentMeans") is { } means)
        {
            d.PaymentMeans = Codes.Parse(Value(At(means, "TypeCode")), PaymentMeansTypeCodes.SEPACreditTransfer);
            if (Value(At(means, "PayeePartyCreditorFinancialAccount", "IBANID")) is { } iban)
            {
                d.AddCreditorFinancialAccount(iban, Value(At(means, "PayeeSpecifiedCreditorFinancialInstitution", "BICID")), null, null,
                    Value(At(means, "PayeeSpecifiedCreditorFinancialInstitution", "Name")), Value(At(means, "PayeePartyCreditorFinancialAccount", "AccountName")));
            }
        }
        foreach (var tax in All(settlement, "ApplicableTradeTax"))
        {
            // The tax TypeCode in the file is not read, here or on the lines below, so every tax
            // comes back as VAT in this stub; the library parses the code it finds.
            d.AddApplicableTradeTax(Decimal(At(tax, "BasisAmount")) ?? 0m, Decimal(At(tax, "RateApplicablePercent")) ?? 0m,
                Decimal(At(tax, "CalculatedAmount")) ?? 0m, TaxTypes.VAT, Codes.Parse(Value(At(tax, "CategoryCode")), TaxCategoryCodes.S), null,
                Codes.ParseOrNull<TaxExemptionReasonCodes>(Value(At(tax, "ExemptionReasonCode"))), Value(At(tax, "ExemptionReason")));
        }
        foreach (var terms in All(settlement, "SpecifiedTradePaymentTerms"))
        {
            d.AddTradePaymentTerms(Value(At(terms, "Description")), ReadDate(At(terms, "DueDateDateTime")));
        }

        var sum = At(settlement, "SpecifiedTradeSettlementHeaderMonetarySummation");
        d.SetTotals(Decimal(At(sum, "LineTotalAmount")), Decimal(At(sum, "ChargeTotalAmount")), Decimal(At(sum, "AllowanceTotalAmount")),
            Decimal(At(sum, "TaxBasisTotalAmount")), Decimal(At(sum, "TaxTotalAmount")), Decimal(At(sum, "GrandTotalAmount")),
            Decimal(At(sum, "TotalPrepaidAmount")), Decimal(At(sum, "DuePayableAmount")), Decimal(At(sum, "RoundingAmount")));

        foreach (var line in All(transaction, "IncludedSupplyChainTradeLineItem"))
        {
            var product = At(line, "SpecifiedTradeProduct");
            var quantity = At(line, "SpecifiedLineTradeDelivery", "BilledQuantity");
            var lineSettlement = At(line, "SpecifiedLineTradeSettlement");
            var tax = At(lineSettlement, "ApplicableTradeTax");
            var item = d.AddTradeLineItem(Value(At(line, "AssociatedDocumentLineDocument", "LineID")) ?? string.Empty,
                Value(At(product, "Name")) ?? string.Empty, Decimal(At(line, "SpecifiedLineTradeAgreement", "NetPriceProductTradePrice", "ChargeAmount")),
                Codes.Parse((string?)quantity?.Attribute("unitCode"), QuantityCodes.C62), Value(At(product, "Description")), null, null,
                Decimal(quantity) ?? 0m, Decimal(At(lineSettlement, "SpecifiedTradeSettlementLineMonetarySummation", "LineTotalAmount")),
                TaxTypes.VAT, Codes.Parse(Value(At(tax, "CategoryCode")), TaxCategoryCodes.S), Decimal(At(tax, "RateApplicablePercent")) ?? 0m,
                null, null, Value(At(product, "SellerAssignedID")), null, null, null, null, null, null, null, null);
            item.TaxExemptionReason = Value(At(tax, "ExemptionReason"));
            item.TaxExemptionReasonCode = Codes.ParseOrNull<TaxExemptionReasonCodes>(Value(At(tax, "ExemptionReasonCode")));
            foreach (var allowance in All(lineSettlement, "SpecifiedTradeAllowanceCharge"))
            {
                item.AddSpecifiedTradeAllowance(d.Currency, Decimal(At(allowance, "BasisAmount")), Decimal(At(allowance, "ActualAmount")) ?? 0m,
                    Decimal(At(allowance, "CalculationPercent")), Value(At(allowance, "Reason")));
            }
        }
        return d;
    }

    private static DateTime? ReadDate(XElement? holder) => Date(Value(At(holder, "DateTimeString")), "yyyyMMdd");

    private static ReferencedDocument? ReadReference(XElement? element)
        => Value(At(element, "IssuerAssignedID")) is { } id ? new ReferencedDocument(id, ReadDate(At(element, "FormattedIssueDateTime"))) : null;

    private static (Party?, Contact?, ElectronicAddress?) ReadParty(XElement? element, List<TaxRegistration> registrations)
    {
        if (element is null)
        {
            return (null, null, null);
        }
        var address = At(element, "PostalTradeAddress");
        var party = new Party
        {
            Name = Value(At(element, "Name")) ?? string.Empty,
            Postcode = Value(At(address, "PostcodeCode")) ?? string.Empty,
            Street = Value(At(address, "LineOne")) ?? string.Empty,
            City = Value(At(address, "CityName")) ?? string.Empty,
            Country = Codes.Parse(Value(At(address, "CountryID")), CountryCodes.DE),
            SpecifiedLegalOrganization = Value(At(element, "SpecifiedLegalOrganization", "TradingBusinessName")) is { } trading
                ? new LegalOrganization { TradingBusinessName = trading }
                : null,
        };
        var contactElement = At(element, "DefinedTradeContact");
        var contact = contactElement is null ? null : new Contact
        {
            Name = Value(At(contactElement, "PersonName")),
            OrgUnit = Value(At(contactElement, "DepartmentName")),
            PhoneNo = Value(At(contactElement, "TelephoneUniversalCommunication", "CompleteNumber")),
            FaxNo = Value(At(contactElement, "FaxUniversalCommunication", "CompleteNumber")),
            EmailAddress = Value(At(contactElement, "EmailURIUniversalCommunication", "URIID")),
        };
        var uri = At(element, "URIUniversalCommunication", "URIID");
        var electronic = Value(uri) is { } value
            ? new ElectronicAddress(value, Codes.Parse((string?)uri!.Attribute("schemeID"), ElectronicAddressSchemeIdentifiers.EM))
            : null;
        foreach (var registration in All(element, "SpecifiedTaxRegistration").Select(r => At(r, "ID")))
        {
            if (Value(registration) is { } no)
            {
                registrations.Add(new TaxRegistration(no, Codes.Parse((string?)registration!.Attribute("schemeID"), TaxRegistrationSchemeID.VA)));
            }
        }
        return (party, contact, electronic);
    }
}
