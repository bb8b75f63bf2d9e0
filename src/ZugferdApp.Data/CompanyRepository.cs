/*
 * Reads and writes the one company settings row, Id 1, through a fresh connection from Database
 * and the column helpers in SqlValues. Get maps each column into a Company and returns a new
 * Company with its defaults when the row is absent. Save updates that row in place and never
 * inserts, so the row must already exist for changes to persist. Decimals are written through
 * ToReal, reduced rates as a semicolon-joined invariant string, flags as 0 or 1 and the VAT
 * treatment as its enum name.
 */
using System.Globalization;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Vat;

namespace ZugferdApp.Data;

/// <summary>The single Company row (Id 1).</summary>
public sealed class CompanyRepository
{
    private readonly Database _database;

    public CompanyRepository(Database database) => _database = database;

    public Company Get()
    {
        // Each call opens its own connection and disposes it, with the command and reader, on
        // return.
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Columns are passed to SqlValues by name, so the schema must have each name used below.
        command.CommandText = "SELECT * FROM Company WHERE Id = 1;";
        using var reader = command.ExecuteReader();
        // With no row, the defaults apply, for example prefix RE-, counter 1 and 19% VAT, rather
        // than an error.
        if (!reader.Read())
        {
            return new Company();
        }

        // ReducedVatRates is split on ';', with blank entries dropped, and parsed in the invariant
        // culture. So "7; 5.5;" gives [7, 5.5], an empty column gives an empty list, and a
        // malformed entry makes decimal.Parse throw. The UseInvoiceTemplate column feeds
        // InvoiceTemplateEnabled, and StandardRate is passed as the default for
        // DefaultVatTreatment.
        return new Company
        {
            Name = SqlValues.Text(reader, "Name"),
            Street = SqlValues.Text(reader, "Street"),
            HouseNumber = SqlValues.Text(reader, "HouseNumber"),
            PostalCode = SqlValues.Text(reader, "PostalCode"),
            City = SqlValues.Text(reader, "City"),
            Country = SqlValues.Text(reader, "Country"),
            VatNumber = SqlValues.String(reader, "VatNumber"),
            TaxNumber = SqlValues.String(reader, "TaxNumber"),
            Email = SqlValues.String(reader, "Email"),
            Phone = SqlValues.String(reader, "Phone"),
            Website = SqlValues.String(reader, "Website"),
            BankName = SqlValues.String(reader, "BankName"),
            Iban = SqlValues.String(reader, "Iban"),
            Bic = SqlValues.String(reader, "Bic"),
            InvoiceNumberPrefix = SqlValues.Text(reader, "InvoiceNumberPrefix"),
            NextInvoiceNumber = SqlValues.Long(reader, "NextInvoiceNumber"),
            NumberPadding = SqlValues.Int(reader, "NumberPadding"),
            LogoPath = SqlValues.String(reader, "LogoPath"),
            FooterText = SqlValues.String(reader, "FooterText"),
            SmallBusinessRule = SqlValues.Bool(reader, "SmallBusinessRule"),
            StandardVatRate = SqlValues.Decimal(reader, "StandardVatRate"),
            ReducedVatRates = SqlValues.Text(reader, "ReducedVatRates")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(rate => decimal.Parse(rate, NumberStyles.Number, CultureInfo.InvariantCulture))
                .ToList(),
            InvoiceTemplateEnabled = SqlValues.Bool(reader, "UseInvoiceTemplate"),
            PrintPaymentQrCode = SqlValues.Bool(reader, "PrintPaymentQrCode"),
            DefaultVatTreatment = SqlValues.Enum(reader, "DefaultVatTreatment", VatTreatment.StandardRate),
            DefaultVatPercent = SqlValues.Decimal(reader, "DefaultVatPercent"),
        };
    }

    public void Save(Company company)
    {
        ArgumentNullException.ThrowIfNull(company);
        // The statement touches only Id 1, and the affected-row count is not read, so Save returns
        // without error when no row matches.
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Each $-prefixed placeholder here is paired with an Add call of the same name below.
        command.CommandText = """
            UPDATE Company SET
                Name = $name, Street = $street, HouseNumber = $houseNumber, PostalCode = $postalCode, City = $city,
                Country = $country, VatNumber = $vatNumber, TaxNumber = $taxNumber, Email = $email, Phone = $phone,
                Website = $website, BankName = $bankName, Iban = $iban, Bic = $bic,
                InvoiceNumberPrefix = $prefix, NextInvoiceNumber = $nextNumber, NumberPadding = $padding,
                LogoPath = $logoPath, FooterText = $footerText, SmallBusinessRule = $smallBusinessRule,
                StandardVatRate = $standardVatRate, ReducedVatRates = $reducedVatRates,
                UseInvoiceTemplate = $useInvoiceTemplate, PrintPaymentQrCode = $printPaymentQrCode,
                DefaultVatTreatment = $defaultVatTreatment, DefaultVatPercent = $defaultVatPercent
            WHERE Id = 1;
            """;
        SqlValues.Add(command, "$name", company.Name);
        SqlValues.Add(command, "$street", company.Street);
        SqlValues.Add(command, "$houseNumber", company.HouseNumber);
        SqlValues.Add(command, "$postalCode", company.PostalCode);
        SqlValues.Add(command, "$city", company.City);
        SqlValues.Add(command, "$country", company.Country);
        SqlValues.Add(command, "$vatNumber", company.VatNumber);
        SqlValues.Add(command, "$taxNumber", company.TaxNumber);
        SqlValues.Add(command, "$email", company.Email);
        SqlValues.Add(command, "$phone", company.Phone);
        SqlValues.Add(command, "$website", company.Website);
        SqlValues.Add(command, "$bankName", company.BankName);
        SqlValues.Add(command, "$iban", company.Iban);
        SqlValues.Add(command, "$bic", company.Bic);
        SqlValues.Add(command, "$prefix", company.InvoiceNumberPrefix);
        // The counter is persisted here, so a Company moved on by InvoiceNumbering.Advance has to
        // be saved for the next number to last.
        SqlValues.Add(command, "$nextNumber", company.NextInvoiceNumber);
        SqlValues.Add(command, "$padding", company.NumberPadding);
        SqlValues.Add(command, "$logoPath", company.LogoPath);
        SqlValues.Add(command, "$footerText", company.FooterText);
        // Booleans are stored as 1 or 0, which Get reads back through SqlValues.Bool.
        SqlValues.Add(command, "$smallBusinessRule", company.SmallBusinessRule ? 1 : 0);
        // Decimals are converted by SqlValues.ToReal on the way in and read back through
        // SqlValues.Decimal in Get.
        SqlValues.Add(command, "$standardVatRate", SqlValues.ToReal(company.StandardVatRate));
        // The invariant culture keeps a German culture from writing 5,5, which Get's invariant
        // Parse would not read as 5.5. For example, 7 and 5.5 become "7;5.5".
        SqlValues.Add(command, "$reducedVatRates", string.Join(";", company.ReducedVatRates.Select(rate => rate.ToString(CultureInfo.InvariantCulture))));
        SqlValues.Add(command, "$useInvoiceTemplate", company.InvoiceTemplateEnabled ? 1 : 0);
        SqlValues.Add(command, "$printPaymentQrCode", company.PrintPaymentQrCode ? 1 : 0);
        // The treatment is stored by enum name, so renaming a VatTreatment member changes what Get
        // can read back.
        SqlValues.Add(command, "$defaultVatTreatment", company.DefaultVatTreatment.ToString());
        SqlValues.Add(command, "$defaultVatPercent", SqlValues.ToReal(company.DefaultVatPercent));
        command.ExecuteNonQuery();
    }
}
