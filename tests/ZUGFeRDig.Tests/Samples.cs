/*
 * Builds the sample company, customer and invoice that the ZUGFeRD tests start from. Every call
 * returns new objects, so a test can change them without affecting other tests. Invoice makes
 * party snapshots through PartySnapshot.Of and copies the bank details from the same company
 * instance, and Line fills one invoice line from a short argument list.
 */
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Vat;

namespace ZUGFeRDig.Tests;

/// <summary>A complete company, customer and invoice the tests start from.</summary>
internal static class Samples
{
    /// <summary>
    /// A new instance on each call; the tests change e-mail and country on the invoice's party
    /// snapshots.
    /// </summary>
    public static Company Company() => new()
    {
        Name = "Muster Werkstatt GmbH",
        Street = "Hauptstraße",
        HouseNumber = "5",
        PostalCode = "10115",
        City = "Berlin",
        VatNumber = "DE123456789",
        Email = "billing@muster-werkstatt.de",
        Phone = "+49 30 123456",
        BankName = "Musterbank",
        Iban = "DE02120300000000202051",
        Bic = "BYLADEM1001",
    };

    public static Customer Customer() => new()
    {
        CustomerNumber = "K-0001",
        CompanyName = "Kunde AG",
        ContactPerson = "Max Kunde",
        Street = "Marktplatz",
        HouseNumber = "1",
        PostalCode = "80331",
        City = "München",
        VatNumber = "DE999999999",
        Email = "ap@kunde.example",
    };

    /// <summary>Two lines at 19 % (one with a 10 % discount) and one at 7 %.</summary>
    public static Invoice Invoice(string? number = "RE-000001")
    {
        // The company is built once, so the seller snapshot and the bank fields come from the same
        // values.
        var company = Company();
        return new Invoice
        {
            InvoiceNumber = number,
            InvoiceDate = new DateOnly(2026, 12, 1),
            ServiceDateFrom = new DateOnly(2026, 11, 28),
            DueDate = new DateOnly(2026, 12, 15),
            Language = "en",
            Seller = PartySnapshot.Of(company),
            Buyer = PartySnapshot.Of(Customer()),
            BuyerReference = "LEITWEG-1",
            Iban = company.Iban,
            Bic = company.Bic,
            BankName = company.BankName,
            Lines =
            [
                Line(1, "Service hour", 2.5m, "HUR", 80m, 19m, discount: 10m),
                Line(2, "Handbook", 3m, "C62", 12.40m, 7m, VatTreatment.ReducedRate),
                Line(3, "Cable", 4m, "MTR", 1.99m, 19m),
            ],
        };
    }

    /// <summary>
    /// The percent and the VAT treatment are passed separately. Treatment defaults to StandardRate
    /// and discount to 0, and the reduced-rate sample pairs 7 % with ReducedRate.
    /// </summary>
    public static InvoiceLine Line(int position, string name, decimal quantity, string unit, decimal price, decimal percent,
        VatTreatment treatment = VatTreatment.StandardRate, decimal discount = 0m) => new()
    {
        Position = position,
        Name = name,
        Quantity = quantity,
        UnitCode = unit,
        UnitPrice = price,
        VatPercent = percent,
        VatTreatment = treatment,
        DiscountPercent = discount,
    };
}
