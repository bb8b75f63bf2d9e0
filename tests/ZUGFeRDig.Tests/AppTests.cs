/*
 * Drives the app's jobs end to end through its view models. xUnit builds a fresh instance for each
 * test, so each test gets its own temp folder and database, seeded with a company, the customer
 * Kunde AG and two products: a stock-tracked cable with 100 m on hand and an untracked service
 * hour. The view models' prompts are replaced by delegates: confirmations answer yes, errors are
 * collected, save dialogs return a path inside the temp folder, and previews are captured. The
 * tests then check status texts, stored records, written files and stock levels.
 */
using System.Text;
using UblToZugferd.PdfA;
using ZugferdApp.App.Services;
using ZugferdApp.App.ViewModels;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Validation;
using ZugferdApp.Data;

namespace ZUGFeRDig.Tests;

/// <summary>The app's jobs, driven through its view models as the user's clicks drive them.</summary>
public sealed class AppTests
{
    /// <summary>
    /// Each test has a separate folder, so files named after invoice numbers, such as
    /// RE-000001.pdf, never meet files from another test.
    /// </summary>
    private readonly string _folder = TestFiles.NewTempFolder();
    private readonly AppServices _services;
    /// <summary>
    /// Every ReportError call ends up here, and most tests finish with Assert.Empty on it so that a
    /// failure reported only through the UI cannot pass unnoticed.
    /// </summary>
    private readonly List<string> _errors = [];
    /// <summary>
    /// Holds every ShowPreview call with its PDF bytes, suggested name and caption, for the preview
    /// and archive tests to inspect.
    /// </summary>
    private readonly List<(byte[] Pdf, string Name, string Caption)> _previews = [];

    public AppTests()
    {
        _services = new AppServices(Path.Combine(_folder, "app.db"));
        _services.Company.Save(Samples.Company());
        _services.Customers.Add(Samples.Customer());
        // Only the cable tracks inventory, so finalising 12 m takes it from 100 to 88, while the
        // service hour keeps its default stock of 0.
        _services.Products.Add(new Product { ProductCode = "CAB-1", Name = "Cable", UnitCode = "MTR", DefaultUnitPrice = 2.50m, TrackInventory = true, OnHand = 100m });
        _services.Products.Add(new Product { ProductCode = "SRV", Name = "Service hour", UnitCode = "HUR", DefaultUnitPrice = 80m });
    }

    /// <summary>
    /// This queries again on every access, so it sees updates made through the repository; Single
    /// throws if Kunde AG is missing or appears twice.
    /// </summary>
    private Customer Customer => _services.Customers.All().Single(c => c.CompanyName == "Kunde AG");
    private Product Product(string code) => _services.Products.All().Single(p => p.ProductCode == code);
    private string PathFor(string name) => Path.Combine(_folder, name);

    /// <summary>
    /// AskWhereToSave receives the file name the view model suggests and returns that name inside
    /// the temp folder, which is why the tests find files such as RE-000001.pdf there.
    /// </summary>
    private InvoiceViewModel NewInvoice()
    {
        var vm = new InvoiceViewModel(_services)
        {
            Confirm = _ => true,
            ReportError = _errors.Add,
            AskWhereToSave = PathFor,
            AskWhereToSaveXRechnung = PathFor,
            ShowPreview = (pdf, name, caption) => _previews.Add((pdf, name, caption)),
        };
        return vm;
    }

    /// <summary>Kunde AG with 12 m of cable and 2 service hours, 10 % off the hours.</summary>
    private InvoiceViewModel FilledInvoice()
    {
        // Each line is added empty by AddLineCommand before its product, quantity and discount are
        // set. The expected totals are 12 × 2.50 = 30 and 2 × 80 = 160 less 10 % = 144.
        var vm = NewInvoice();
        vm.Customer = vm.CustomerChoices.Single(c => c.CompanyName == "Kunde AG");
        vm.BuyerReference = "LEITWEG-1";
        vm.AddLineCommand.Execute(null);
        vm.Lines[0].SelectedProduct = vm.ProductChoices.Single(p => p.ProductCode == "CAB-1");
        vm.Lines[0].Quantity = 12m;
        vm.AddLineCommand.Execute(null);
        vm.Lines[1].SelectedProduct = vm.ProductChoices.Single(p => p.ProductCode == "SRV");
        vm.Lines[1].Quantity = 2m;
        vm.Lines[1].DiscountPercent = 10m;
        return vm;
    }

    [Fact]
    public void An_invoice_is_drafted_previewed_and_finalised()
    {
        var vm = FilledInvoice();
        // 30 + 144 = 174 net. The tax of 33.06 is 19 % of 174, and 174 + 33.06 = 207.06.
        Assert.Equal((174m, 33.06m, 207.06m), (vm.LineTotalAmount, vm.TaxTotalAmount, vm.GrandTotalAmount));
        Assert.Equal(144m, vm.Lines[1].NetAmount);
        Assert.True(vm.CanFinalise);
        // The line type is changed after the totals are checked so the reopened draft can show
        // that a non-default type survives the save.
        vm.Lines[1].LineType = "Hour";

        vm.SaveDraftCommand.Execute(null);
        Assert.Equal("Draft saved.", vm.Status);
        var reopened = NewInvoice();
        reopened.Load(_services.Invoices.Find(vm.Invoice.Id)!);
        Assert.Equal(["Item", "Hour"], reopened.Lines.Select(line => line.LineType));

        // A preview is named after the number the invoice would get, but it does not assign that
        // number. The PDF prints the amount with a German decimal comma.
        vm.PreviewCommand.Execute(null);
        Assert.Equal("RE-000001", Assert.Single(_previews).Name);
        Assert.Contains("207,06 EUR", PdfTests.PdfText(_previews[0].Pdf));
        Assert.Null(vm.Invoice.InvoiceNumber);

        // Finalising assigns RE-000001, writes the PDF, advances the company counter to 2 and
        // books the cable out of stock.
        vm.FinaliseCommand.Execute(null);

        Assert.Empty(_errors);
        Assert.Contains("RE-000001", PdfTests.PdfText(File.ReadAllBytes(PathFor("RE-000001.pdf"))));
        var stored = _services.Invoices.Find(vm.Invoice.Id)!;
        Assert.Equal((InvoiceStatus.Final, "RE-000001", 207.06m), (stored.Status, stored.InvoiceNumber, stored.GrandTotalAmount));
        Assert.Equal(2, _services.Company.Get().NextInvoiceNumber);
        Assert.Equal("RE-000002", vm.NextInvoiceNumber);
        Assert.Equal(88m, Product("CAB-1").OnHand);
        Assert.Equal(0m, Product("SRV").OnHand);
        // The customer is not marked for electronic invoices, so no XML document is stored for
        // this invoice.
        Assert.Null(_services.Invoices.XmlDocument(stored.Id));
    }

    [Fact]
    public void A_customer_marked_electronic_gets_a_pdf_that_carries_the_cii()
    {
        var customer = Customer;
        // The flag has to be saved through the repository before FilledInvoice runs, because that
        // method picks the customer from the view model's own choices.
        customer.ElectronicInvoice = true;
        _services.Customers.Update(customer);
        var vm = FilledInvoice();

        vm.FinaliseCommand.Execute(null);

        Assert.Empty(_errors);
        // The embedded CII is read back from the PDF bytes, and the stored XML copy is checked
        // separately with the CII validator.
        var embedded = PdfInvoiceReader.Read(File.ReadAllBytes(PathFor("RE-000001.pdf")));
        Assert.Equal(("RE-000001", 207.06m), (embedded.InvoiceNo, embedded.DuePayableAmount));
        var xml = Encoding.UTF8.GetString(_services.Invoices.XmlDocument(vm.Invoice.Id)!);
        Assert.True(new CiiXmlValidator().Validate(xml).IsValid);

        // A second invoice makes both lines VAT-exempt, each with its own reason. It becomes
        // RE-000002 because the first finalisation used 000001, and only the second reason is
        // looked for in its PDF text.
        var exempt = FilledInvoice();
        foreach (var (line, reason) in exempt.Lines.Zip(["§ 4 Nr. 21 UStG", "§ 4 Nr. 22 UStG"]))
        {
            line.SelectedVat = line.VatOptions.Single(o => o.Treatment == ZugferdApp.Core.Vat.VatTreatment.Exempt);
            line.ExemptionReason = reason;
        }
        exempt.FinaliseCommand.Execute(null);
        Assert.Contains("Steuerfrei: § 4 Nr. 22 UStG", PdfTests.PdfText(File.ReadAllBytes(PathFor("RE-000002.pdf"))));
    }

    [Fact]
    public void XRechnung_finalisation_writes_the_ubl_copy()
    {
        // With this setting on, XRechnungCommand finalises the invoice and also writes a UBL file
        // named with the number plus -XRechnung.xml.
        _services.Settings.SetBoolean("invoice.enableXRechnung", true);
        var vm = FilledInvoice();
        Assert.True(vm.IsXRechnungEnabled);

        vm.XRechnungCommand.Execute(null);

        Assert.Empty(_errors);
        var xml = File.ReadAllText(PathFor("RE-000001-XRechnung.xml"));
        Assert.True(XRechnungValidator.ValidateGeneratedXml(xml).IsValid);
        Assert.Equal(InvoiceStatus.Final, _services.Invoices.Find(vm.Invoice.Id)!.Status);
    }

    [Fact]
    public void Validation_errors_block_finalising_with_the_friendly_message()
    {
        // A new invoice with one empty line has no customer and no description, and both problems
        // are expected in one combined message.
        var vm = NewInvoice();
        vm.AddLineCommand.Execute(null);
        Assert.False(vm.CanFinalise);

        vm.FinaliseCommand.Execute(null);

        var message = Assert.Single(_errors);
        Assert.StartsWith("The invoice cannot be finalised", message);
        Assert.Contains("No customer has been selected.", message);
        Assert.Contains("Line 1: A line has no description.", message);
        Assert.Null(vm.Invoice.InvoiceNumber);
        // A refused finalisation takes no number, so the counter stays at 1.
        Assert.Equal(1, _services.Company.Get().NextInvoiceNumber);
    }

    [Fact]
    public void Without_a_licence_the_eleventh_invoice_of_the_month_is_refused()
    {
        // Ten invoices are finalised straight through the repository, bypassing the view model,
        // and they use up the monthly demo quota.
        for (var n = 1; n <= 10; n++)
        {
            var invoice = Samples.Invoice(number: null);
            _services.Invoices.SaveDraft(invoice);
            invoice.InvoiceNumber = $"RE-{n:000000}";
            _services.Invoices.Finalise(invoice, [1], [], 1m);
        }
        var vm = FilledInvoice();

        vm.FinaliseCommand.Execute(null);

        // With no licence, the eleventh invoice stays a draft and no PDF is written for it.
        Assert.False(_services.License.HasValidLicense);
        Assert.StartsWith("Your demo quota of 10 invoices for this month has been used up.", Assert.Single(_errors));
        Assert.Equal(InvoiceStatus.Draft, vm.Invoice.Status);
        Assert.False(File.Exists(PathFor("RE-000011.pdf")));
    }

    [Fact]
    public void Deleting_a_finalised_invoice_restores_the_stock()
    {
        // The cable stock falls to 88 on finalising and, per the later assertion, goes back to 100
        // when the invoice is deleted.
        var vm = FilledInvoice();
        vm.FinaliseCommand.Execute(null);
        Assert.Equal(88m, Product("CAB-1").OnHand);
        var id = vm.Invoice.Id;

        vm.DeleteCommand.Execute(null);

        Assert.Equal(100m, Product("CAB-1").OnHand);
        Assert.Null(_services.Invoices.Find(id));
        Assert.Equal("Invoice deleted.", vm.Status);
    }

    [Fact]
    public void A_quotation_is_saved_finalised_and_turned_into_an_invoice_once()
    {
        // Set by the InvoiceCreated callback. It is reset to null before the second conversion to
        // show that the callback fires again with the same invoice.
        Invoice? created = null;
        var vm = new QuotationsViewModel(_services)
        {
            Confirm = _ => true,
            ReportError = _errors.Add,
            AskWhereToSave = PathFor,
            InvoiceCreated = invoice => created = invoice,
        };
        vm.Customer = vm.Customers.Single(c => c.CompanyName == "Kunde AG");
        // The quotation screen starts with one line already, so Lines[0] is used without adding
        // one. The second line is left with quantity 0, and the stored quotation keeps only one
        // line.
        vm.Lines[0].SelectedProduct = vm.Products.Single(p => p.ProductCode == "SRV");
        vm.Lines[0].Quantity = 3m;
        vm.Lines[0].LineType = "Service";
        vm.AddLineCommand.Execute(null);
        vm.Lines[1].Quantity = 0m;

        vm.SaveCommand.Execute(null);
        Assert.Equal("AN-000001", vm.DisplayNumber);
        Assert.Single(_services.Quotations.Find(_services.Quotations.All().Single().Id)!.Lines);
        vm.FinalizeCommand.Execute(null);
        Assert.Contains("Quotation", PdfTests.PdfText(File.ReadAllBytes(PathFor("AN-000001.pdf"))));
        Assert.Equal(QuotationStatus.Final, _services.Quotations.All().Single().Status);

        // 3 × 80 = 240 net, and 240 plus 19 % is 285.60. The first conversion creates a draft and
        // marks the quotation Converted, and the second one opens that same invoice, so Search
        // still finds only one.
        vm.CreateInvoiceCommand.Execute(null);
        var draft = _services.Invoices.Find(created!.Id)!;
        Assert.Equal((InvoiceStatus.Draft, "Kunde AG", 285.60m, "Service"), (draft.Status, draft.Buyer.Name, draft.GrandTotalAmount, draft.Lines[0].LineType));
        Assert.Equal(QuotationStatus.Converted, _services.Quotations.All().Single().Status);
        Assert.Equal("Open invoice", vm.CreateInvoiceActionText);
        created = null;
        vm.CreateInvoiceCommand.Execute(null);
        Assert.Equal(draft.Id, created!.Id);
        Assert.Single(_services.Invoices.Search(new InvoiceQuery()));

        // "kunde" matches Kunde AG, so the search ignores case.
        vm.SearchText = "kunde";
        Assert.Single(vm.Quotations);
        vm.SearchText = "nobody";
        Assert.Empty(vm.Quotations);

        // The search is cleared first so the quotation is back in the list before it is selected
        // and deleted.
        vm.SearchText = null;
        vm.SelectedQuotation = vm.Quotations.Single();
        vm.DeleteCommand.Execute(null);
        Assert.Empty(_services.Quotations.All());
        Assert.Empty(_errors);
    }

    [Fact]
    public void Customers_are_created_validated_searched_and_kept_while_invoiced()
    {
        // The seeded customer is removed so numbering starts at K-00001 and the list starts empty.
        _services.Customers.Delete(Customer.Id);
        var vm = new CustomersViewModel(_services) { Confirm = _ => true };
        vm.NewCommand.Execute(null);
        Assert.Equal("K-00001", vm.Selected!.CustomerNumber);
        vm.Selected.CompanyName = "Neukunde GmbH";

        // Without a postal code and a city the save is refused and nothing is stored.
        vm.SaveCommand.Execute(null);
        Assert.StartsWith("Not saved", vm.Status);
        Assert.Empty(_services.Customers.All());

        vm.Selected.PostalCode = "20095";
        vm.Selected.City = "Hamburg";
        vm.SaveCommand.Execute(null);
        Assert.Equal("Saved.", vm.Status);
        Assert.Equal("K-00001", Assert.Single(_services.Customers.All()).CustomerNumber);
        vm.NewCommand.Execute(null);
        // Only the saved customer counts toward numbering, so the next new customer is K-00002.
        Assert.Equal("K-00002", vm.Selected!.CustomerNumber);

        vm.SearchTerm = "neu";
        Assert.Equal("Neukunde GmbH", Assert.Single(vm.Customers).CompanyName);
        vm.DeleteCommand.Execute(null);
        Assert.Equal("Deleted.", vm.Status);

        // Kunde AG is added again and given a draft invoice, so the later delete must be refused
        // while an invoice refers to it.
        _services.Customers.Add(Samples.Customer());
        var invoice = Samples.Invoice(number: null);
        invoice.CustomerId = Customer.Id;
        _services.Invoices.SaveDraft(invoice);
        vm.SearchTerm = "Kunde AG";
        vm.DeleteCommand.Execute(null);
        Assert.Equal("Cannot delete this customer because one or more invoices are associated with it.", vm.Status);
        Assert.Single(_services.Customers.All());
    }

    [Fact]
    public void Products_are_created_validated_searched_and_deleted()
    {
        var vm = new ProductsViewModel(_services) { Confirm = _ => true };
        vm.NewCommand.Execute(null);
        vm.Selected!.Name = "Adapter";
        vm.SaveCommand.Execute(null);
        // A product without a code is refused, with an issue tied to the ProductCode field.
        Assert.Equal("Not saved — fix the problems listed below.", vm.Status);
        Assert.Contains(vm.Issues, i => i.Field == "ProductCode");

        vm.Selected.ProductCode = "ADP";
        // A custom unit is stored with the unit code C62 and the name typed in.
        vm.SelectedUnit = vm.Units.Single(u => u.IsCustom);
        vm.CustomUnitName = "Roll";
        vm.SaveCommand.Execute(null);
        Assert.Equal("Saved.", vm.Status);
        Assert.Equal(("C62", "Roll"), (Product("ADP").UnitCode, Product("ADP").CustomUnitName));

        vm.SearchTerm = "adp";
        Assert.Equal("ADP", Assert.Single(vm.Products).ProductCode);
        vm.DeleteCommand.Execute(null);
        Assert.DoesNotContain(_services.Products.All(), p => p.ProductCode == "ADP");
    }

    [Fact]
    public void Company_setup_saves_numbering_vat_rate_and_logo()
    {
        // Only a small file with this name is needed, and the dialog delegate returns its path.
        var logo = PathFor("logo.png");
        File.WriteAllBytes(logo, [0x89, (byte)'P', (byte)'N', (byte)'G']);
        var vm = new CompanySetupViewModel(_services) { BrowseForFile = _ => logo, ReportError = _errors.Add };

        vm.InvoiceNumberPrefix = "2026-";
        vm.NumberPadding = 3;
        // The number is the prefix plus the counter padded to 3 digits.
        Assert.Equal("2026-001", vm.NumberPreview);
        vm.SelectedVatRateChoice = vm.VatRateChoices.Single(c => c.Treatment == ZugferdApp.Core.Vat.VatTreatment.ReducedRate);
        vm.PickLogoCommand.Execute(null);
        vm.SaveCommand.Execute(null);

        Assert.Empty(_errors);
        var company = _services.Company.Get();
        // Picking the reduced-rate treatment stores 7 % as the default rate, and the logo is
        // copied into the assets folder.
        Assert.Equal(("2026-", 3, ZugferdApp.Core.Vat.VatTreatment.ReducedRate, 7m), (company.InvoiceNumberPrefix, company.NumberPadding, company.DefaultVatTreatment, company.DefaultVatPercent));
        Assert.Equal(Path.Combine(AppPaths.AssetsFolder, "logo.png"), company.LogoPath);
        Assert.True(File.Exists(company.LogoPath));
        Assert.Equal("Saved.", vm.Status);

        // Once the source file is gone, picking it again reports one error and leaves the copied
        // logo in place.
        File.Delete(logo);
        vm.PickLogoCommand.Execute(null);
        Assert.Single(_errors);
        Assert.True(File.Exists(company.LogoPath));
    }

    [Fact]
    public void Settings_import_csv_files_and_store_the_switches()
    {
        var results = new List<(string Message, bool IsError)>();
        var customers = PathFor("customers.csv");
        File.WriteAllText(customers, """
            CustomerNumber,CompanyName,Street,StreetNumber,Postcode,City,Country,ElectronicInvoice,Currency,PaymentTermDays
            K-0100,"Alpha, Beta KG",Weg,1,10115,Berlin,DE,yes,EUR,30
            K-0001,Kunde AG,Marktplatz,1,80331,München,DE,no,EUR,14
            K-0101,Gamma,Weg,2,10115,Berlin,Germany,no,EUR,30
            """);
        var products = PathFor("products.csv");
        // CAB-1 is already seeded, and the first NEW-2 row has a negative price. Per the
        // assertions, the second NEW-2 row is still imported, which makes 2 imports.
        File.WriteAllText(products, """
            ProductCode,Name,DefaultUnitPrice,UnitCode,Type,OnHand,TrackItems,LeadTimeDays
            NEW-1,Screw,0.10,C62,Item,500,true,3
            CAB-1,Cable,2.50,MTR,Item,0,false,1
            NEW-2,Bolt,-1,C62,Item,0,false,1
            NEW-2,Bolt,0.20,C62,Item,0,false,1
            """);
        var vm = new SettingsViewModel(_services)
        {
            SelectCustomerCsvFile = () => customers,
            SelectProductCsvFile = () => products,
            ShowResult = (message, isError) => results.Add((message, isError)),
        };

        vm.ImportCustomersCommand.Execute(null);
        vm.ImportProductsCommand.Execute(null);
        // These switches are stored as soon as they are set, with no save command, as the final
        // assertions on the settings show.
        vm.EnableXRechnung = true;
        vm.PrintProductDescriptionOnQuotation = false;

        Assert.Contains("Imported: 1\nSkipped (duplicate customer number): 1\nErrors: 1", results[0].Message);
        Assert.Contains("Line 4: Country must contain a two-letter code.", results[0].Message);
        Assert.Contains("Imported: 2\nSkipped (duplicate product code): 1\nErrors: 1", results[1].Message);
        // Both imports had errors, so both results are reported as errors.
        Assert.True(results.All(r => r.IsError));
        Assert.Equal("Alpha, Beta KG", _services.Customers.Search("K-0100").Single().CompanyName);
        Assert.Equal((500m, true, 3), (Product("NEW-1").OnHand, Product("NEW-1").TrackInventory, Product("NEW-1").LeadTimeDays));
        Assert.True(_services.Settings.GetBoolean("invoice.enableXRechnung"));
        Assert.False(_services.Settings.GetBoolean("quotation.printProductDescription", true));
    }

    [Fact]
    public void The_archive_filters_opens_copies_exports_and_deletes()
    {
        // This sets up one finalised invoice for an electronic customer and one draft with only 1
        // m of cable, whose total of 146.50 plus tax stays under 200.
        var customer = Customer;
        customer.ElectronicInvoice = true;
        _services.Customers.Update(customer);
        var issued = FilledInvoice();
        issued.FinaliseCommand.Execute(null);
        var draft = FilledInvoice();
        draft.Lines[0].Quantity = 1m;
        draft.SaveDraftCommand.Execute(null);

        Invoice? opened = null, copied = null;
        var vm = new ArchiveViewModel(_services)
        {
            Confirm = _ => true,
            ReportError = _errors.Add,
            AskWhereToSave = PathFor,
            ShowPreview = (pdf, name, caption) => _previews.Add((pdf, name, caption)),
            OpenDraft = invoice => opened = invoice,
            CopyInvoice = invoice => copied = invoice,
        };
        Assert.Equal(2, vm.Invoices.Count);
        vm.SearchText = "RE-0000";
        vm.SearchCommand.Execute(null);
        Assert.Equal(issued.Invoice.Id, Assert.Single(vm.Invoices).Id);
        vm.SearchText = null;
        // Per the assertions, status index 2 lists drafts and index 1 final invoices. Changing a
        // filter refreshes the list without SearchCommand, so the draft drops out as soon as the
        // 200 minimum applies.
        vm.MinAmount = 200m;
        vm.SelectedStatusIndex = 2;
        Assert.Empty(vm.Invoices);
        vm.MinAmount = null;
        vm.SearchCommand.Execute(null);

        vm.Selected = Assert.Single(vm.Invoices);
        // A draft has no issued document, so the document command is disabled for it.
        Assert.False(vm.ShowDocumentCommand.CanExecute(null));
        vm.OpenCommand.Execute(null);
        Assert.Equal(2, opened!.Lines.Count);

        vm.SelectedStatusIndex = 1;
        vm.Selected = Assert.Single(vm.Invoices);
        vm.ShowDocumentCommand.Execute(null);
        Assert.Equal(("RE-000001", "The invoice as it was issued."), (_previews.Single().Name, _previews.Single().Caption));
        vm.CopyCommand.Execute(null);
        Assert.Equal("A copy is ready on the invoice screen.", vm.Status);
        Assert.Equal(2, copied!.Lines.Count);
        // Only the final invoice to an electronic customer has stored XML to save.
        vm.SaveXmlCommand.Execute(null);
        Assert.Contains("RE-000001", File.ReadAllText(PathFor("RE-000001.xml")));

        vm.SelectedStatusIndex = 2;
        vm.Selected = vm.Invoices.Single();
        vm.DeleteCommand.Execute(null);
        Assert.Null(_services.Invoices.Find(draft.Invoice.Id));
        Assert.Empty(vm.Invoices);
        Assert.Empty(_errors);
    }

    [Fact]
    public void Archive_actions_on_a_vanished_or_plain_invoice_say_so()
    {
        var issued = FilledInvoice();
        issued.FinaliseCommand.Execute(null);
        // Kunde AG is not marked electronic here, so saving XML reports that no XML is stored.
        var vm = new ArchiveViewModel(_services) { ReportError = _errors.Add, AskWhereToSave = PathFor };
        vm.Selected = vm.Invoices.Single();

        vm.SaveXmlCommand.Execute(null);
        // The invoice is deleted behind the view model's back, so the copy command finds it gone
        // and the list is refreshed to empty.
        _services.Invoices.DeleteInvoice(issued.Invoice.Id);
        vm.CopyCommand.Execute(null);

        Assert.StartsWith("This invoice has no stored XML document.", _errors[0]);
        Assert.Equal("That invoice is no longer there.", _errors[1]);
        Assert.Empty(vm.Invoices);
    }

    [Fact]
    public void The_german_ui_translates_whole_phrases_and_keeps_the_error_details()
    {
        // The language is read when AppServices is built, so a second instance over the same
        // database file is needed to get German.
        _services.Settings.Set(SettingsRepository.UiLanguage, "de");
        var german = new AppServices(_services.Database.File);

        Assert.Equal("Rechnungsdatum ist erforderlich", german.Localization.Text("Invoice date is required"));
        Assert.Contains("dauerhaft", german.Localization.Text("Are you sure you want to permanently delete invoice RE-000001? This action cannot be undone."));
        var vm = new CompanySetupViewModel(german) { BrowseForFile = _ => PathFor("logo.gif"), ReportError = _errors.Add };
        vm.PickLogoCommand.Execute(null);
        // The logo error keeps its technical details after the translated first sentence, which is
        // why only the start of the message is checked.
        Assert.StartsWith("Das Logo konnte nicht verwendet werden.\n\n", Assert.Single(_errors));
    }

    [Fact]
    public void A_wrong_licence_code_is_refused_and_changes_nothing()
    {
        var settings = new SettingsViewModel(_services);

        // A made-up code is refused, and the licence state, the settings view and the licence file
        // all stay unchanged.
        var result = _services.License.Activate("ZFD1.eyJQcm9kdWN0IjoiWlVHRmVSRGlnIn0.c2lnbmF0dXJl");

        Assert.False(result.Success);
        Assert.Equal("The licence code is invalid or has been changed.", result.Error);
        Assert.False(_services.License.HasValidLicense);
        Assert.False(settings.HasActiveLicense);
        Assert.False(File.Exists(Path.Combine(AppPaths.DataFolder, "license.dat")));
    }

    [Fact]
    public void The_main_window_opens_on_company_setup_until_the_company_is_valid()
    {
        var empty = new AppServices(PathFor("empty.db"));
        // A database with no company opens on company setup, while the seeded one opens on the
        // invoice editor.
        Assert.IsType<CompanySetupViewModel>(new MainViewModel(empty).CurrentContent);

        var main = new MainViewModel(_services);
        Assert.IsType<InvoiceViewModel>(main.CurrentContent);
        Assert.Equal(_services.Database.File, main.DatabaseFile);

        var draft = FilledInvoice();
        draft.SaveDraftCommand.Execute(null);
        // Section 4 holds the archive. Opening a draft there switches to section 0 and loads the
        // draft into a fresh invoice editor.
        main.Current = main.Sections[4];
        var archive = (ArchiveViewModel)main.CurrentContent;
        archive.Selected = archive.Invoices.Single();
        archive.OpenCommand.Execute(null);

        Assert.Same(main.Sections[0], main.Current);
        var editor = (InvoiceViewModel)main.CurrentContent;
        Assert.Equal(draft.Invoice.Id, editor.Invoice.Id);
        Assert.Equal(2, editor.Lines.Count);
        Assert.Equal("Kunde AG", editor.Customer.CompanyName);
        Assert.Equal("Draft reopened.", editor.Status);
    }
}
