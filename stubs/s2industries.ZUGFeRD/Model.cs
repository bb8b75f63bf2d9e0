// Replaces the unserved ZUGFeRD-csharp package (s2industries.ZUGFeRD): the parts of an invoice.
namespace s2industries.ZUGFeRD;

public sealed class Party
{
    public string Name { get; set; } = string.Empty;
    public string Postcode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public CountryCodes Country { get; set; }
    public LegalOrganization? SpecifiedLegalOrganization { get; set; }
}

public sealed class LegalOrganization
{
    public string? TradingBusinessName { get; set; }
}

public sealed class Contact
{
    public string? Name { get; set; }
    public string? OrgUnit { get; set; }
    public string? EmailAddress { get; set; }
    public string? PhoneNo { get; set; }
    public string? FaxNo { get; set; }
}

public sealed record TaxRegistration(string No, TaxRegistrationSchemeID SchemeID);

public sealed record ElectronicAddress(string Address, ElectronicAddressSchemeIdentifiers ElectronicAddressSchemeID);

public sealed record ReferencedDocument(string ID, DateTime? IssueDateTime);

public sealed class Note
{
    /// <summary>
    /// The contentCode argument is ignored in this stub, while the library keeps it as the note's
    /// content code.
    /// </summary>
    public Note(string content, SubjectCodes? subjectCode = null, object? contentCode = null)
    {
        Content = content;
        SubjectCode = subjectCode;
    }

    public string Content { get; }
    public SubjectCodes? SubjectCode { get; }
}

public sealed class BankAccount
{
    public string? IBAN { get; set; }
    public string? BIC { get; set; }
    public string? BankName { get; set; }
    public string? Name { get; set; }
}

public sealed record PaymentTerms(string? Description, DateTime? DueDate);

public sealed class Tax
{
    public decimal BasisAmount { get; set; }
    public decimal Percent { get; set; }
    public decimal TaxAmount { get; set; }
    public TaxTypes TypeCode { get; set; }
    public TaxCategoryCodes CategoryCode { get; set; }
    public TaxExemptionReasonCodes? ExemptionReasonCode { get; set; }
    public string? ExemptionReason { get; set; }
}

public sealed record TradeAllowance(CurrencyCodes Currency, decimal? BasisAmount, decimal ActualAmount, decimal? ChargePercentage, string? Reason);

public sealed class TradeLineItem
{
    public string LineID { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? SellerAssignedID { get; set; }
    public decimal? NetUnitPrice { get; set; }
    public QuantityCodes UnitCode { get; set; }
    public decimal BilledQuantity { get; set; }
    public decimal? LineTotalAmount { get; set; }
    public TaxTypes TaxType { get; set; }
    public TaxCategoryCodes TaxCategoryCode { get; set; }
    public decimal TaxPercent { get; set; }
    public string? TaxExemptionReason { get; set; }
    public TaxExemptionReasonCodes? TaxExemptionReasonCode { get; set; }
    public List<TradeAllowance> SpecifiedTradeAllowances { get; } = [];

    public void AddSpecifiedTradeAllowance(CurrencyCodes currency, decimal? basisAmount, decimal actualAmount, decimal? chargePercentage, string? reason)
        => SpecifiedTradeAllowances.Add(new TradeAllowance(currency, basisAmount, actualAmount, chargePercentage, reason));
}
