/*
 * Flattens a ZUGFeRD InvoiceDescriptor into print-ready records (parties, lines, VAT rows and
 * totals) for the invoice template to draw. InvoiceViewModelFactory.Create reads the descriptor
 * once. Where a stated total is missing, it computes one from the lines and tax rows. Both parties
 * are built through the shared Party helper. The model's properties are init-only, so it is fixed
 * once Create returns.
 */
using s2industries.ZUGFeRD;

namespace UblToZugferd.Pdf;

/// <summary>A party as the invoice template prints it.</summary>
public sealed record PartyView(
    string Name,
    IReadOnlyList<string> AddressLines,
    string? VatId,
    string? ContactName,
    string? ContactEmail,
    string? ContactPhone);

/// <summary>One invoice line as the template prints it.</summary>
public sealed record InvoiceLineView(
    string Id,
    string Name,
    string? Description,
    decimal Quantity,
    string Unit,
    decimal UnitPrice,
    decimal LineTotal);

/// <summary>One row of the VAT breakdown.</summary>
public sealed record VatRowView(decimal Percent, decimal Amount);

/// <summary>The figures and texts the invoice template draws, read off an <see cref="InvoiceDescriptor"/>.</summary>
public sealed class InvoiceViewModel
{
    public bool IsCreditNote { get; init; }
    public string Number { get; init; } = string.Empty;
    public string? BuyerReference { get; init; }
    /// <summary>
    /// Required, so every object initializer must supply both parties; Party always returns one,
    /// even for a null descriptor party.
    /// </summary>
    public required PartyView Seller { get; init; }
    public required PartyView Buyer { get; init; }
    public DateTime? IssueDate { get; init; }
    public DateTime? DueDate { get; init; }
    public DateTime? DeliveryDate { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a model built without lines or notes still exposes non-null
    /// collections.
    /// </summary>
    public IReadOnlyList<InvoiceLineView> Lines { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
    public string Currency { get; init; } = string.Empty;
    public decimal LineTotal { get; init; }
    /// <summary>
    /// Null when the descriptor states no allowance or charge total, which keeps "not stated" apart
    /// from zero.
    /// </summary>
    public decimal? AllowanceTotal { get; init; }
    public decimal? ChargeTotal { get; init; }
    public IReadOnlyList<VatRowView> VatBreakdown { get; init; } = [];
    public decimal TaxTotal { get; init; }
    public decimal GrandTotal { get; init; }
    public decimal? Prepaid { get; init; }
    public decimal? Rounding { get; init; }
    public decimal DuePayable { get; init; }
    /// <summary>
    /// Empty, not null, when the descriptor has no creditor bank account.
    /// </summary>
    public string Iban { get; init; } = string.Empty;
    public string Bic { get; init; } = string.Empty;
}

public static class InvoiceViewModelFactory
{
    public static InvoiceViewModel Create(InvoiceDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Prefers the stated line total; otherwise sums the line totals, counting a line without
        // one as 0, e.g. lines of 100 and null give 100.
        var lineTotal = descriptor.LineTotalAmount ?? descriptor.TradeLineItems.Sum(l => l.LineTotalAmount ?? 0m);
        // Falls back to the sum of the VAT rows, e.g. 19 + 7 gives 26.
        var taxTotal = descriptor.TaxTotalAmount ?? descriptor.Taxes.Sum(t => t.TaxAmount);
        // The fallback adds only lines and tax (100 + 19 = 119); allowances and charges are not
        // included in it.
        var grandTotal = descriptor.GrandTotalAmount ?? lineTotal + taxTotal;
        // Only the first creditor account is printed; with none, IBAN and BIC become empty
        // strings.
        var account = descriptor.CreditorBankAccounts.FirstOrDefault();
        // DueDate comes from the first payment term that has a due date, and DuePayable falls back
        // to the grand total when the descriptor states none.
        return new InvoiceViewModel
        {
            IsCreditNote = descriptor.Type == InvoiceType.CreditNote,
            Number = descriptor.InvoiceNo,
            BuyerReference = descriptor.ReferenceOrderNo,
            Seller = Party(descriptor.Seller, descriptor.SellerContact, descriptor.SellerTaxRegistration),
            Buyer = Party(descriptor.Buyer, descriptor.BuyerContact, descriptor.BuyerTaxRegistration),
            IssueDate = descriptor.InvoiceDate,
            DueDate = descriptor.PaymentTerms.Select(t => t.DueDate).FirstOrDefault(d => d is not null),
            DeliveryDate = descriptor.ActualDeliveryDate,
            Lines = descriptor.TradeLineItems
                .Select(l => new InvoiceLineView(l.LineID, l.Name, l.Description, l.BilledQuantity, l.UnitCode.ToString(), l.NetUnitPrice ?? 0m, l.LineTotalAmount ?? 0m))
                .ToList(),
            Notes = descriptor.Notes.Select(n => n.Content).ToList(),
            Currency = descriptor.Currency.ToString(),
            LineTotal = lineTotal,
            AllowanceTotal = descriptor.AllowanceTotalAmount,
            ChargeTotal = descriptor.ChargeTotalAmount,
            VatBreakdown = descriptor.Taxes.Select(t => new VatRowView(t.Percent, t.TaxAmount)).ToList(),
            TaxTotal = taxTotal,
            GrandTotal = grandTotal,
            Prepaid = descriptor.TotalPrepaidAmount,
            Rounding = descriptor.RoundingAmount,
            DuePayable = descriptor.DuePayableAmount ?? grandTotal,
            Iban = account?.IBAN ?? string.Empty,
            Bic = account?.BIC ?? string.Empty,
        };
    }

    /// <summary>
    /// Builds a printable party from a possibly null party and contact; the VAT id is the first
    /// registration with scheme VA, or null.
    /// </summary>
    private static PartyView Party(Party? party, Contact? contact, IEnumerable<TaxRegistration> registrations)
    {
        // The address is street, "postcode city" and country. Trim turns a missing postcode or
        // city into just the other, and both missing into "", which the blank filter below drops.
        var lines = new[]
        {
            party?.Street,
            $"{party?.Postcode} {party?.City}".Trim(),
            party?.Country.ToString(),
        };
        // A null party still yields a PartyView with an empty name.
        return new PartyView(
            party?.Name ?? string.Empty,
            lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l!).ToList(),
            registrations.FirstOrDefault(r => r.SchemeID == TaxRegistrationSchemeID.VA)?.No,
            contact?.Name,
            contact?.EmailAddress,
            contact?.PhoneNo);
    }
}
