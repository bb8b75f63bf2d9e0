/*
 * Holds the issuing business's settings: address and tax identifiers, bank details, the invoice
 * number counter and its format, and VAT defaults, each with a starting value for a new setup.
 */
using ZugferdApp.Core.Vat;

namespace ZugferdApp.Core.Domain;

/// <summary>The issuing business: the single row of the Company table.</summary>
public sealed class Company
{
    public string Name { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string HouseNumber { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Country { get; set; } = "DE";
    public string? VatNumber { get; set; }
    public string? TaxNumber { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Website { get; set; }
    public string? BankName { get; set; }
    public string? Iban { get; set; }
    public string? Bic { get; set; }
    /// <summary>
    /// InvoiceNumbering.Next joins this prefix with NextInvoiceNumber padded to NumberPadding
    /// digits, so the defaults give RE-000001.
    /// </summary>
    public string InvoiceNumberPrefix { get; set; } = "RE-";
    /// <summary>
    /// InvoiceNumbering.Advance only ever raises this counter, never lowers it.
    /// </summary>
    public long NextInvoiceNumber { get; set; } = 1;
    public int NumberPadding { get; set; } = 6;
    public string? LogoPath { get; set; }
    public string? FooterText { get; set; }
    public bool SmallBusinessRule { get; set; }
    public decimal StandardVatRate { get; set; } = 19m;
    /// <summary>
    /// CompanyRepository stores this list as a semicolon-joined invariant-culture string, for
    /// example 7;5.5.
    /// </summary>
    public List<decimal> ReducedVatRates { get; set; } = [7m];
    public bool InvoiceTemplateEnabled { get; set; } = true;
    public bool PrintPaymentQrCode { get; set; } = true;
    public VatTreatment DefaultVatTreatment { get; set; } = VatTreatment.StandardRate;
    public decimal DefaultVatPercent { get; set; } = 19m;
}
