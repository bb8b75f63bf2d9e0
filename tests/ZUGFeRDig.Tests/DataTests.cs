/*
 * Tests the SQLite data layer: schema migration, and the company, customer, product, invoice,
 * quotation and settings repositories reading back what they write. Each test gets its own
 * database file in a new temp folder, migrated in the constructor, and xUnit builds a new class
 * instance per test, so no test sees another's rows. The helpers open their own connections to
 * check raw SQL state next to the repository results.
 */
using Microsoft.Data.Sqlite;
using ZugferdApp.Core.Domain;
using ZugferdApp.Data;

namespace ZUGFeRDig.Tests;

public sealed class DataTests
{
    /// <summary>
    /// Migrated once per test instance; every repository in a test is built on it.
    /// </summary>
    private readonly Database _database;

    public DataTests()
    {
        _database = new Database(Path.Combine(TestFiles.NewTempFolder(), "data", "test.db"));
        _database.Migrate();
    }

    private long Scalar(string sql)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Adds a sample customer under a chosen number and name; the returned object carries the Id
    /// set by Add.
    /// </summary>
    private Customer AddCustomer(string number, string name)
    {
        var customer = Samples.Customer();
        customer.CustomerNumber = number;
        customer.CompanyName = name;
        new CustomerRepository(_database).Add(customer);
        return customer;
    }

    [Fact]
    public void Migrating_a_new_file_builds_the_schema_and_migrating_again_changes_nothing()
    {
        // Schema version 16, a seeded company row, the LeadTimeDays column and enforced foreign
        // keys must all be present after one migration.
        Assert.Equal(16, Scalar("PRAGMA user_version;"));
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Company;"));
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM pragma_table_info('Products') WHERE name = 'LeadTimeDays';"));
        Assert.Equal(1, Scalar("PRAGMA foreign_keys;"));

        _database.Migrate();
        // A second Database over the same file must also treat the schema as current and seed no
        // second company row.
        new Database(_database.File).Migrate();

        Assert.Equal(16, Scalar("PRAGMA user_version;"));
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Company;"));
    }

    [Fact]
    public void The_company_row_keeps_every_value_it_is_saved_with()
    {
        var repository = new CompanyRepository(_database);
        var fresh = repository.Get();
        // These are the defaults of the seeded company row.
        Assert.Equal(("RE-", 1L, 6, 19m, true), (fresh.InvoiceNumberPrefix, fresh.NextInvoiceNumber, fresh.NumberPadding, fresh.StandardVatRate, fresh.InvoiceTemplateEnabled));
        Assert.Equal([7m], fresh.ReducedVatRates);

        var company = Samples.Company();
        company.Country = "FR";
        company.StandardVatRate = 20m;
        company.ReducedVatRates = [10m, 5.5m, 2.1m];
        company.InvoiceTemplateEnabled = false;
        company.DefaultVatTreatment = ZugferdApp.Core.Vat.VatTreatment.ReducedRate;
        repository.Save(company);

        var saved = repository.Get();
        Assert.Equal([10m, 5.5m, 2.1m], saved.ReducedVatRates);
        Assert.False(saved.InvoiceTemplateEnabled);
        Assert.Equal(("Muster Werkstatt GmbH", "5", "FR", 20m, ZugferdApp.Core.Vat.VatTreatment.ReducedRate, "BYLADEM1001"),
            (saved.Name, saved.HouseNumber, saved.Country, saved.StandardVatRate, saved.DefaultVatTreatment, saved.Bic));
        // The reduced rates are stored as one semicolon-separated text with a dot as the decimal
        // mark, and the template switch as 0 in UseInvoiceTemplate.
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM Company WHERE ReducedVatRates = '10;5.5;2.1' AND UseInvoiceTemplate = 0;"));
    }

    [Fact]
    public void Customers_are_added_updated_searched_and_deleted()
    {
        var repository = new CustomerRepository(_database);
        var kunde = AddCustomer("K-00009", "Kunde AG");
        AddCustomer("K-00010", "100% Bio_Markt");
        AddCustomer("A-7", "Zebra GmbH");

        kunde.City = "Augsburg";
        kunde.ElectronicInvoice = true;
        repository.Update(kunde);
        Assert.Equal(("Augsburg", true), (repository.Find(kunde.Id)!.City, repository.Find(kunde.Id)!.ElectronicInvoice));

        // Percent and underscore in the search text match literally, not as wildcards; as
        // wildcards "e_A" would match "Kunde AG".
        Assert.Equal(["100% Bio_Markt"], repository.Search("0% B").Select(c => c.CompanyName));
        Assert.Empty(repository.Search("e_A"));
        // Search results are not sorted by name, unlike All below.
        Assert.Equal(["Zebra GmbH", "Kunde AG"], repository.Search("a").Select(c => c.CompanyName).Where(n => n != "100% Bio_Markt"));
        Assert.Equal(["100% Bio_Markt", "Kunde AG", "Zebra GmbH"], repository.All().Select(c => c.CompanyName));

        Assert.False(repository.IsCustomerNumberFree("K-00009"));
        // Passing the customer's own Id excludes that row, so it may keep its number.
        Assert.True(repository.IsCustomerNumberFree("K-00009", kunde.Id));
        // The next number follows K-00010 with the same width; A-7 does not change it.
        Assert.Equal("K-00011", repository.NextCustomerNumber());

        Assert.False(repository.HasInvoices(kunde.Id));
        var invoice = Samples.Invoice(number: null);
        invoice.CustomerId = kunde.Id;
        new InvoiceRepository(_database).SaveDraft(invoice);
        Assert.True(repository.HasInvoices(kunde.Id));

        repository.Delete(kunde.Id);
        Assert.Null(repository.Find(kunde.Id));
        // Deleting a customer keeps its invoices and clears their customer link.
        Assert.Null(new InvoiceRepository(_database).Find(invoice.Id)!.CustomerId);
    }

    [Fact]
    public void Products_are_found_code_first_and_only_tracked_stock_moves()
    {
        var repository = new ProductRepository(_database);
        var tracked = new Product { ProductCode = "CAB-1", Name = "Cable", TrackInventory = true, OnHand = 10m };
        var service = new Product { ProductCode = "SRV", Name = "Cable laying" };
        repository.Add(service);
        repository.Add(tracked);
        repository.Add(new Product { ProductCode = "X", Name = "Adapter for cab" });

        // A match on the product code ranks first; the two name matches follow, and matching
        // ignores case.
        Assert.Equal(["CAB-1", "SRV", "X"], repository.Search("cab").Select(p => p.ProductCode));

        repository.AdjustOnHand(tracked.Id, -3m);
        // The untracked product's stock stays at 0; only tracked products change.
        repository.AdjustOnHand(service.Id, -3m);
        Assert.Equal(7m, repository.Find(tracked.Id)!.OnHand);
        Assert.Equal(0m, repository.Find(service.Id)!.OnHand);
    }

    [Fact]
    public void A_draft_is_saved_found_with_its_lines_and_finalised_once()
    {
        var repository = new InvoiceRepository(_database);
        // A null number keeps the sample as an unnumbered draft.
        var draft = Samples.Invoice(number: null);
        repository.SaveDraft(draft);

        var found = repository.Find(draft.Id)!;
        Assert.Equal(InvoiceStatus.Draft, found.Status);
        Assert.Equal(["Service hour", "Handbook", "Cable"], found.Lines.Select(l => l.Name));
        Assert.Equal((2.5m, "HUR", 10m), (found.Lines[0].Quantity, found.Lines[0].UnitCode, found.Lines[0].DiscountPercent));
        Assert.Equal(("Kunde AG", "Marktplatz 1", new DateOnly(2026, 12, 15)), (found.Buyer.Name, found.Buyer.Street, found.DueDate));

        found.InvoiceNumber = "RE-000001";
        // Finalise stores the number, the PDF bytes, the XML bytes and the grand total, and
        // advances the company counter from 1 to 2.
        repository.Finalise(found, [1, 2], [3], 263.47m);

        var final = repository.Find(draft.Id)!;
        Assert.Equal((InvoiceStatus.Final, "RE-000001", 263.47m), (final.Status, final.InvoiceNumber, final.GrandTotalAmount));
        Assert.Equal(2, new CompanyRepository(_database).Get().NextInvoiceNumber);
        Assert.False(repository.IsInvoiceNumberFree("RE-000001"));
        Assert.True(repository.IsInvoiceNumberFree("RE-000001", draft.Id));
        // The count is 1 for the invoice just finalised.
        Assert.Equal(1, repository.CountFinalisedInCurrentMonth());
        Assert.Equal([1, 2], repository.Documents(draft.Id)!.Value.Pdf);
        Assert.Equal([3], repository.XmlDocument(draft.Id));

        // The stored status decides, not the in-memory one, so every change below is refused.
        final.Status = InvoiceStatus.Draft;
        Assert.Throws<InvoiceRepository.InvoiceIsFinalException>(() => repository.SaveDraft(final));
        Assert.Throws<InvoiceRepository.InvoiceIsFinalException>(() => repository.DeleteDraft(draft.Id));
        Assert.Throws<InvoiceRepository.InvoiceIsFinalException>(() => repository.Finalise(final, [1], [1], 1m));
    }

    [Fact]
    public void Invoices_are_searched_by_text_dates_amounts_and_status()
    {
        var repository = new InvoiceRepository(_database);
        var draft = Samples.Invoice(number: null);
        draft.GrandTotalAmount = 50m;
        repository.SaveDraft(draft);
        var issued = Samples.Invoice(number: null);
        issued.Buyer.Name = "Stadt 100%";
        issued.InvoiceDate = new DateOnly(2026, 11, 5);
        repository.SaveDraft(issued);
        issued.InvoiceNumber = "RE-000001";
        // An empty XML array is later read back as no XML document.
        repository.Finalise(issued, [1], [], 263.47m);

        long[] Ids(InvoiceQuery query) => repository.Search(query).Select(i => i.Id).ToArray();
        // An empty query returns every invoice, here in save order.
        Assert.Equal([draft.Id, issued.Id], Ids(new InvoiceQuery()));
        // The percent sign matches literally, here against the buyer name.
        Assert.Equal([issued.Id], Ids(new InvoiceQuery(Text: "100%")));
        // Text also matches the start of an invoice number.
        Assert.Equal([issued.Id], Ids(new InvoiceQuery(Text: "RE-0000")));
        Assert.Equal([issued.Id], Ids(new InvoiceQuery(To: new DateOnly(2026, 11, 30))));
        // Date and amount filters combine; the draft at 50 is under the maximum of 100.
        Assert.Equal([draft.Id], Ids(new InvoiceQuery(From: new DateOnly(2026, 12, 1), MaxAmount: 100m)));
        Assert.Equal([issued.Id], Ids(new InvoiceQuery(MinAmount: 100m)));
        Assert.Equal([draft.Id], Ids(new InvoiceQuery(Status: InvoiceStatus.Draft)));
        // Search results leave the PDF bytes unloaded.
        Assert.Null(repository.Search(new InvoiceQuery(Status: InvoiceStatus.Final))[0].PdfBytes);
        Assert.Null(repository.XmlDocument(issued.Id));

        repository.DeleteDraft(draft.Id);
        Assert.Null(repository.Find(draft.Id));
    }

    [Fact]
    public void Quotations_are_numbered_in_sequence_and_saved_with_their_lines()
    {
        var repository = new QuotationRepository(_database);
        var first = new Quotation { Lines = Samples.Invoice().Lines };
        var second = new Quotation();
        repository.Save(first);
        repository.Save(second);

        // Each save of a new quotation takes the next number in sequence.
        Assert.Equal(("AN-000001", "AN-000002"), (first.QuotationNumber, second.QuotationNumber));
        first.Status = QuotationStatus.Final;
        first.Lines.RemoveAt(2);
        // Saving again keeps the number and replaces the stored lines, so two of three remain.
        repository.Save(first);
        var found = repository.Find(first.Id)!;
        Assert.Equal((QuotationStatus.Final, "AN-000001", 2), (found.Status, found.QuotationNumber, found.Lines.Count));
        // Without an explicit date, a quotation is valid for 30 days from today.
        Assert.Equal(DateOnly.FromDateTime(DateTime.Today).AddDays(30), found.ValidUntil);
        // The creation time survives the round trip and is read back as UTC.
        Assert.Equal((first.CreatedUtc, DateTimeKind.Utc), (found.CreatedUtc, found.CreatedUtc.Kind));

        repository.Delete(second.Id);
        Assert.Equal([first.Id], repository.All().Select(q => q.Id));
    }

    [Fact]
    public void Settings_remember_currency_due_date_rule_and_switches()
    {
        var settings = new SettingsRepository(_database);
        // Without stored values the defaults are EUR and 30 days, and GetBoolean returns the given
        // default for an unknown key.
        Assert.Equal(("EUR", DueDateRule.Days30, true), (settings.LastCurrencyOrDefault(), settings.LastDueDateRuleOrDefault(), settings.GetBoolean("x", true)));

        // The currency is trimmed and upper-cased before it is stored.
        settings.RememberCurrency(" chf ");
        settings.RememberDueDateRule(DueDateRule.Days10);
        // Remembering Custom does not replace the last fixed rule, so Days10 stays.
        settings.RememberDueDateRule(DueDateRule.Custom);
        settings.SetBoolean(SettingsRepository.PrintProductDescriptionOnInvoice, false);

        Assert.Equal(("CHF", DueDateRule.Days10, false),
            (settings.LastCurrencyOrDefault(), settings.LastDueDateRuleOrDefault(), settings.GetBoolean(SettingsRepository.PrintProductDescriptionOnInvoice, true)));
    }
}
