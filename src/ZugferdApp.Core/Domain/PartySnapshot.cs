/*
 * Builds the party record printed on a document from either a Company or a Customer. Both
 * factories trim the name and address fields and upper-case the country. They also merge street
 * and house number into one line. Identifiers, e-mail and phone are copied unchanged. Only the
 * customer factory fills ContactPerson, and only the company factory fills TaxNumber.
 */
namespace ZugferdApp.Core.Domain;

/// <summary>A party as printed on a document, frozen when the document is written.</summary>
public sealed class PartySnapshot
{
    public string Name { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string Street { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Country { get; set; } = "DE";
    public string? VatNumber { get; set; }
    public string? TaxNumber { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }

    public static PartySnapshot Of(Company company)
    {
        ArgumentNullException.ThrowIfNull(company);
        return new PartySnapshot
        {
            Name = company.Name.Trim(),
            Street = StreetLine(company.Street, company.HouseNumber),
            PostalCode = company.PostalCode.Trim(),
            City = company.City.Trim(),
            Country = company.Country.Trim().ToUpperInvariant(),
            VatNumber = company.VatNumber,
            TaxNumber = company.TaxNumber,
            Email = company.Email,
            Phone = company.Phone,
        };
    }

    public static PartySnapshot Of(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        return new PartySnapshot
        {
            Name = customer.CompanyName.Trim(),
            ContactPerson = customer.ContactPerson,
            Street = StreetLine(customer.Street, customer.HouseNumber),
            PostalCode = customer.PostalCode.Trim(),
            City = customer.City.Trim(),
            Country = customer.Country.Trim().ToUpperInvariant(),
            VatNumber = customer.VatNumber,
            Email = customer.Email,
            Phone = customer.Phone,
        };
    }

    /// <summary>Street and house number together, since the snapshot has one street field.</summary>
    private static string StreetLine(string street, string houseNumber) => $"{street?.Trim()} {houseNumber?.Trim()}".Trim();
}
