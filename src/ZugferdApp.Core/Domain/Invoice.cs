/*
 * Holds an invoice's header, dates, payment terms, references, bank details and lines. The seller
 * and buyer are held as PartySnapshot copies, not live records. The number starts as null and the
 * status as Draft. The rendered PDF and XML bytes and the grand total are stored with it.
 */
namespace ZugferdApp.Core.Domain;

/// <summary>A draft or finalised invoice with its frozen seller and buyer.</summary>
public sealed class Invoice
{
    public long Id { get; set; }
    public InvoiceStatus Status { get; set; } = InvoiceStatus.Draft;
    /// <summary>
    /// InvoiceValidator checks this for uniqueness, trimmed, only when it is not blank.
    /// </summary>
    public string? InvoiceNumber { get; set; }
    public DateOnly InvoiceDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly ServiceDateFrom { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly? ServiceDateTo { get; set; }
    /// <summary>
    /// DueDate is not derived from this rule here, so a new invoice starts due today although the
    /// rule says fourteen days.
    /// </summary>
    public DueDateRule DueDateRule { get; set; } = DueDateRule.Days14;
    public DateOnly DueDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public decimal EarlyPaymentDiscountPercent { get; set; }
    public int EarlyPaymentDiscountDays { get; set; }
    public string Currency { get; set; } = "EUR";
    public string Language { get; set; } = "de";
    public long? CustomerId { get; set; }
    /// <summary>
    /// InvoiceValidator passes this to InvoiceCalculator.EffectiveTreatment, so when it is set
    /// every line counts as small-business.
    /// </summary>
    public bool SmallBusinessRule { get; set; }
    public PartySnapshot Seller { get; set; } = new();
    public PartySnapshot Buyer { get; set; } = new();
    public string? CustomerReference { get; set; }
    public string? PurchaseOrderNumber { get; set; }
    public string? ContractNumber { get; set; }
    public string? BuyerReference { get; set; }
    public string? InternalReference { get; set; }
    public string? Notes { get; set; }
    public string? BankName { get; set; }
    public string? Iban { get; set; }
    public string? Bic { get; set; }
    public string? FooterText { get; set; }
    public string? LogoPath { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FinalisedUtc { get; set; }
    public decimal GrandTotalAmount { get; set; }
    public byte[]? PdfBytes { get; set; }
    public byte[]? XmlBytes { get; set; }
    public List<InvoiceLine> Lines { get; set; } = [];
}
