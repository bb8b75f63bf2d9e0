/*
 * Holds an offer with its number, status, dates, currency, seller and buyer snapshots, lines and
 * grand total. ValidUntil defaults to thirty days after today's date at construction.
 * CreatedInvoiceId is null until it is set. SmallBusinessRule carries the same meaning as on an
 * invoice.
 */
namespace ZugferdApp.Core.Domain;

/// <summary>An offer to a customer, numbered AN-… and later turned into an invoice.</summary>
public sealed class Quotation
{
    public long Id { get; set; }
    public string QuotationNumber { get; set; } = string.Empty;
    public QuotationStatus Status { get; set; } = QuotationStatus.Draft;
    public DateOnly QuotationDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly ValidUntil { get; set; } = DateOnly.FromDateTime(DateTime.Today).AddDays(30);
    public string Currency { get; set; } = "EUR";
    public long? CustomerId { get; set; }
    public PartySnapshot Seller { get; set; } = new();
    public PartySnapshot Buyer { get; set; } = new();
    public bool SmallBusinessRule { get; set; }
    public string? Notes { get; set; }
    public decimal GrandTotalAmount { get; set; }
    public long? CreatedInvoiceId { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
    public List<InvoiceLine> Lines { get; set; } = [];
}
