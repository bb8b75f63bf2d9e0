// Replaces the unserved ZUGFeRD-csharp package (s2industries.ZUGFeRD): the invoice model its callers fill,
// save as CII or UBL and load back.
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

public sealed class InvoiceDescriptor
{
    public string InvoiceNo { get; set; } = string.Empty;
    public DateTime? InvoiceDate { get; set; }
    public CurrencyCodes Currency { get; set; }
    public InvoiceType Type { get; set; } = InvoiceType.Invoice;
    public string? BusinessProcess { get; set; }
    public string? ReferenceOrderNo { get; set; }
    public DateTime? ActualDeliveryDate { get; set; }
    public string? PaymentReference { get; set; }
    public List<Note> Notes { get; } = [];

    public Party? Seller { get; set; }
    public Contact? SellerContact { get; set; }
    public List<TaxRegistration> SellerTaxRegistration { get; } = [];
    public ElectronicAddress? SellerElectronicAddress { get; set; }
    public Party? Buyer { get; set; }
    public Contact? BuyerContact { get; set; }
    public List<TaxRegistration> BuyerTaxRegistration { get; } = [];
    public ElectronicAddress? BuyerElectronicAddress { get; set; }

    public ReferencedDocument? BuyerOrderReferencedDocument { get; set; }
    public ReferencedDocument? ContractReferencedDocument { get; set; }
    public DateTime? BillingPeriodStart { get; set; }
    public DateTime? BillingPeriodEnd { get; set; }

    public PaymentMeansTypeCodes? PaymentMeans { get; set; }
    public List<BankAccount> CreditorBankAccounts { get; } = [];
    public List<PaymentTerms> PaymentTerms { get; } = [];
    public List<Tax> Taxes { get; } = [];
    public List<TradeLineItem> TradeLineItems { get; } = [];

    public decimal? LineTotalAmount { get; set; }
    public decimal? ChargeTotalAmount { get; set; }
    public decimal? AllowanceTotalAmount { get; set; }
    public decimal? TaxBasisAmount { get; set; }
    public decimal? TaxTotalAmount { get; set; }
    public decimal? GrandTotalAmount { get; set; }
    public decimal? TotalPrepaidAmount { get; set; }
    public decimal? DuePayableAmount { get; set; }
    public decimal? RoundingAmount { get; set; }

    public static InvoiceDescriptor CreateInvoice(string invoiceNo, DateTime invoiceDate, CurrencyCodes currency, string? invoiceNoAsReference = null)
        => new() { InvoiceNo = invoiceNo, InvoiceDate = invoiceDate, Currency = currency, PaymentReference = invoiceNoAsReference };

    /// <summary>Reads a CII or UBL document, told apart by its root element.</summary>
    public static InvoiceDescriptor Load(Stream stream)
    {
        var root = XDocument.Load(stream).Root ?? throw new InvalidDataException("The XML document is empty.");
        return root.Name.LocalName switch
        {
            "CrossIndustryInvoice" => CiiFormat.Read(root),
            "Invoice" or "CreditNote" => UblFormat.Read(root),
            _ => throw new InvalidDataException($"'{root.Name.LocalName}' is neither a CII nor a UBL invoice."),
        };
    }

    /// <summary>
    /// The version and options arguments are ignored in this stub, so the output depends only on
    /// the format and the profile, unlike the library, where the version also shapes the XML it
    /// writes.
    /// </summary>
    public void Save(Stream stream, ZUGFeRDVersion version, Profile profile, ZUGFeRDFormats format, object? options)
    {
        var document = format == ZUGFeRDFormats.UBL ? UblFormat.Write(this, profile) : CiiFormat.Write(this, profile);
        using var writer = System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true });
        document.Save(writer);
    }

    /// <summary>
    /// Only the name, the postcode, city, street, country and legal organization are kept, while
    /// the library stores the other identifying arguments on the seller party as well.
    /// </summary>
    public void SetSeller(string name, string postcode, string city, string street, CountryCodes country, string? id = null,
        string? globalId = null, LegalOrganization? legalOrganization = null, string? description = null, string? addressLine2 = null, string? addressLine3 = null)
        => Seller = new Party { Name = name, Postcode = postcode, City = city, Street = street, Country = country, SpecifiedLegalOrganization = legalOrganization };

    /// <summary>
    /// Only the name, address, country and legal organization are kept, while the library also
    /// stores the identifiers and the other arguments on the buyer party.
    /// </summary>
    public void SetBuyer(string name, string postcode, string city, string street, CountryCodes country, string? id = null,
        string? globalId = null, string? receiver = null, LegalOrganization? legalOrganization = null, string? addressLine2 = null, string? addressLine3 = null)
        => Buyer = new Party { Name = name, Postcode = postcode, City = city, Street = street, Country = country, SpecifiedLegalOrganization = legalOrganization };

    public void AddSellerTaxRegistration(string no, TaxRegistrationSchemeID scheme) => SellerTaxRegistration.Add(new TaxRegistration(no, scheme));

    public void AddBuyerTaxRegistration(string no, TaxRegistrationSchemeID scheme) => BuyerTaxRegistration.Add(new TaxRegistration(no, scheme));

    public void SetSellerContact(string? name = null, string? orgUnit = null, string? emailAddress = null, string? phoneNo = null, string? faxNo = null)
        => SellerContact = new Contact { Name = name, OrgUnit = orgUnit, EmailAddress = emailAddress, PhoneNo = phoneNo, FaxNo = faxNo };

    public void SetBuyerContact(string? name = null, string? orgUnit = null, string? emailAddress = null, string? phoneNo = null, string? faxNo = null)
        => BuyerContact = new Contact { Name = name, OrgUnit = orgUnit, EmailAddress = emailAddress, PhoneNo = phoneNo, FaxNo = faxNo };

    public void SetSellerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme) => SellerElectronicAddress = new ElectronicAddress(address, scheme);

    public void SetBuyerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme) => BuyerElectronicAddress = new ElectronicAddress(address, scheme);

    public void SetBuyerOrderReferenceDocument(string orderNo, DateTime? orderDate = null) => BuyerOrderReferencedDocument = new ReferencedDocument(orderNo, orderDate);

    public void SetContractReferencedDocument(string contractNo, DateTime? contractDate = null) => ContractReferencedDocument = new ReferencedDocument(contractNo, contractDate);

    public void SetBillingPeriod(DateTime start, DateTime end)
    {
        BillingPeriodStart = start;
        BillingPeriodEnd = end;
    }

    public void SetPaymentMeans(PaymentMeansTypeCodes paymentCode) => PaymentMeans = paymentCode;

    /// <summary>
    /// The id and bankleitzahl arguments are dropped in this stub, while the library keeps them on
    /// the bank account.
    /// </summary>
    public void AddCreditorFinancialAccount(string iban, string? bic, string? id = null, string? bankleitzahl = null, string? bankName = null, string? name = null)
        => CreditorBankAccounts.Add(new BankAccount { IBAN = iban, BIC = bic, BankName = bankName, Name = name });

    public void AddTradePaymentTerms(string? description, DateTime? dueDate = null) => PaymentTerms.Add(new PaymentTerms(description, dueDate));

    public void AddNote(string note, SubjectCodes? subjectCode = null) => Notes.Add(new Note(note, subjectCode));

    /// <summary>
    /// Many arguments are ignored here, among them the gross price, unit quantity, comment, global
    /// id, buyer-assigned id, delivery note, buyer order and line billing period, while the library
    /// stores them on the line item.
    /// </summary>
    public TradeLineItem AddTradeLineItem(string lineID, string name, decimal? netUnitPrice, QuantityCodes unitCode, string? description,
        decimal? grossUnitPrice, decimal? unitQuantity, decimal billedQuantity, decimal? lineTotalAmount, TaxTypes taxType,
        TaxCategoryCodes categoryCode, decimal taxPercent, string? comment, string? globalId, string? sellerAssignedID,
        string? buyerAssignedID, string? deliveryNoteID, DateTime? deliveryNoteDate, string? buyerOrderLineID, string? buyerOrderID,
        DateTime? buyerOrderDate, DateTime? billingPeriodStart, DateTime? billingPeriodEnd)
    {
        var item = new TradeLineItem
        {
            LineID = lineID,
            Name = name,
            NetUnitPrice = netUnitPrice,
            UnitCode = unitCode,
            Description = description,
            BilledQuantity = billedQuantity,
            LineTotalAmount = lineTotalAmount,
            TaxType = taxType,
            TaxCategoryCode = categoryCode,
            TaxPercent = taxPercent,
            SellerAssignedID = sellerAssignedID,
        };
        TradeLineItems.Add(item);
        return item;
    }

    /// <summary>
    /// The allowanceChargeBasisAmount and lineTotalBasisAmount arguments are ignored in this stub,
    /// while the library keeps them on the tax entry.
    /// </summary>
    public void AddApplicableTradeTax(decimal basisAmount, decimal percent, decimal taxAmount, TaxTypes typeCode, TaxCategoryCodes categoryCode,
        decimal? allowanceChargeBasisAmount = null, TaxExemptionReasonCodes? exemptionReasonCode = null, string? exemptionReason = null, decimal? lineTotalBasisAmount = null)
        => Taxes.Add(new Tax
        {
            BasisAmount = basisAmount,
            Percent = percent,
            TaxAmount = taxAmount,
            TypeCode = typeCode,
            CategoryCode = categoryCode,
            ExemptionReasonCode = exemptionReasonCode,
            ExemptionReason = exemptionReason,
        });

    public void SetTotals(decimal? lineTotalAmount = null, decimal? chargeTotalAmount = null, decimal? allowanceTotalAmount = null,
        decimal? taxBasisAmount = null, decimal? taxTotalAmount = null, decimal? grandTotalAmount = null, decimal? totalPrepaidAmount = null,
        decimal? duePayableAmount = null, decimal? roundingAmount = null)
    {
        LineTotalAmount = lineTotalAmount;
        ChargeTotalAmount = chargeTotalAmount;
        AllowanceTotalAmount = allowanceTotalAmount;
        TaxBasisAmount = taxBasisAmount;
        TaxTotalAmount = taxTotalAmount;
        GrandTotalAmount = grandTotalAmount;
        TotalPrepaidAmount = totalPrepaidAmount;
        DuePayableAmount = duePayableAmount;
        RoundingAmount = roundingAmount;
    }
}
