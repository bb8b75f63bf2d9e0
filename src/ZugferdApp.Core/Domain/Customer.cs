/*
 * Holds a customer's address, tax and contact data, together with defaults for new documents:
 * currency, payment term in days, electronic delivery and early-payment discount.
 */
namespace ZugferdApp.Core.Domain;

/// <summary>A bill-to party kept in the Customers table.</summary>
public sealed class Customer
{
    public long Id { get; set; }
    public string CustomerNumber { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string Street { get; set; } = string.Empty;
    public string HouseNumber { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Country { get; set; } = "DE";
    public string? VatNumber { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string DefaultCurrency { get; set; } = "EUR";
    /// <summary>
    /// A term such as 21 has no DueDateRules entry, so DueDateRules.FromDays would map it to
    /// Custom.
    /// </summary>
    public int DefaultPaymentTermDays { get; set; } = 14;
    public bool ElectronicInvoice { get; set; }
    public decimal EarlyPaymentDiscountPercent { get; set; }
    public int EarlyPaymentDiscountDays { get; set; } = 10;
}
