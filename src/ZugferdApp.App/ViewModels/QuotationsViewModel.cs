/*
 * Drives the quotation editing screen. It keeps one working Quotation in _quotation, mirrors its
 * lines as InvoiceLineViewModel rows in Lines, and recomputes totals with InvoiceCalculator
 * whenever a row calls back. Commands save the quotation to the repository, render a PDF by
 * mapping it onto a temporary Invoice and relabelling the invoice captions, write that PDF to a
 * path the user picks, turn the quotation into a draft invoice, or delete it. Dialogs and
 * navigation go through host-supplied callbacks. An unset Confirm stops the action it guards, and
 * the other callbacks are simply skipped. Commands that produce output save first and continue
 * only if the quotation then has a positive Id.
 */
using System.Collections.ObjectModel;
using ZugferdApp.App.Mvvm;
using ZugferdApp.App.Services;
using ZugferdApp.Core.Calculation;
using ZugferdApp.Core.Domain;
using ZugferdApp.Data;
using ZugferdApp.Zugferd;

namespace ZugferdApp.App.ViewModels;

public sealed class QuotationsViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Never null once the constructor has run, because NewQuotation assigns it there. Every
    /// property and command predicate below reads it directly.
    /// </summary>
    private Quotation _quotation;
    private Customer? _customer;
    private Quotation? _selectedQuotation;
    private string? _searchText;
    /// <summary>
    /// Totals for an empty line list, so NetTotal, VatTotal and GrandTotal have values before the
    /// first Recalculate.
    /// </summary>
    private InvoiceTotals _totals = InvoiceCalculator.Calculate(Array.Empty<InvoiceLine>(), false);

    public QuotationsViewModel(AppServices services)
    {
        _services = services;
        NewCommand = new RelayCommand(NewQuotation);
        SaveCommand = new RelayCommand(Save);
        PreviewCommand = new RelayCommand(Preview);
        // The predicates read _quotation, so RaiseCommands must run whenever its Id or Status
        // changes. CreateInvoice and Delete need a stored quotation, and Finalize is blocked once
        // the quotation has been converted.
        FinalizeCommand = new RelayCommand(FinalizeQuotation, () => _quotation.Status != QuotationStatus.Converted);
        CreateInvoiceCommand = new RelayCommand(CreateOrOpenInvoice, () => _quotation.Id > 0);
        DeleteCommand = new RelayCommand(Delete, () => _quotation.Id > 0);
        AddLineCommand = new RelayCommand(AddLine);
        RemoveLineCommand = new RelayCommand<InvoiceLineViewModel>(RemoveLine);
        // Order matters: reference data loads first because NewQuotation adds a row, and
        // CreateLine passes VatOptions and Products into it. Reload then fills the list.
        ReloadReferenceData();
        NewQuotation();
        Reload();
    }

    public ObservableCollection<Quotation> Quotations { get; } = new();
    public ObservableCollection<Customer> Customers { get; } = new();
    public ObservableCollection<Product> Products { get; } = new();
    public ObservableCollection<InvoiceLineViewModel> Lines { get; } = new();
    public IReadOnlyList<VatTreatmentOption> VatOptions { get; private set; } = Array.Empty<VatTreatmentOption>();
    public IReadOnlyList<string> Currencies { get; } = ["EUR", "CHF", "GBP", "USD", "PLN", "SEK", "DKK", "CZK"];

    public RelayCommand NewCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand PreviewCommand { get; }
    public RelayCommand FinalizeCommand { get; }
    public RelayCommand CreateInvoiceCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand AddLineCommand { get; }
    public RelayCommand<InvoiceLineViewModel> RemoveLineCommand { get; }

    /// <summary>
    /// Host-supplied UI hooks: a yes/no question, an error message, a save-path picker, a PDF
    /// preview taking bytes, title and hint, and navigation to an invoice.
    /// </summary>
    public Func<string, bool>? Confirm { get; set; }
    public Action<string>? ReportError { get; set; }
    public Func<string, string?>? AskWhereToSave { get; set; }
    public Action<byte[], string, string>? ShowPreview { get; set; }
    public Action<Invoice>? InvoiceCreated { get; set; }

    public Quotation? SelectedQuotation
    {
        get => _selectedQuotation;
        // Selecting a list entry reloads that quotation from the repository by Id instead of
        // editing the list instance. If the lookup returns null, the editor keeps its current
        // quotation.
        set { if (!Set(ref _selectedQuotation, value)) return; if (value is not null) { var found = _services.Quotations.Find(value.Id); if (found is not null) Load(found); } }
    }

    /// <summary>
    /// Shows a localized placeholder until the quotation has a non-blank number.
    /// </summary>
    public string DisplayNumber => string.IsNullOrWhiteSpace(_quotation.QuotationNumber) ? _services.Localization.Text("New quotation") : _quotation.QuotationNumber;
    public string CreateInvoiceActionText => _quotation.Status == QuotationStatus.Converted ? _services.Localization.Text("Open invoice") : _services.Localization.Text("Create invoice");
    /// <summary>
    /// The model stores DateOnly values. Here they are exposed as DateTime at midnight, and the
    /// setter drops any time part.
    /// </summary>
    public DateTime QuotationDate { get => _quotation.QuotationDate.ToDateTime(TimeOnly.MinValue); set { _quotation.QuotationDate = DateOnly.FromDateTime(value); Raise(nameof(QuotationDate)); } }
    public DateTime ValidUntil { get => _quotation.ValidUntil.ToDateTime(TimeOnly.MinValue); set { _quotation.ValidUntil = DateOnly.FromDateTime(value); Raise(nameof(ValidUntil)); } }
    /// <summary>
    /// A null from the binding falls back to EUR.
    /// </summary>
    public string Currency { get => _quotation.Currency; set { _quotation.Currency = value ?? "EUR"; Raise(nameof(Currency)); } }
    public string? Notes { get => _quotation.Notes; set { _quotation.Notes = value; Raise(nameof(Notes)); } }

    public Customer? Customer
    {
        get => _customer;
        // Picking a customer copies a PartySnapshot into Buyer and overwrites the currency with
        // the customer's default. Setting null leaves CustomerId and Buyer on the quotation as
        // they were.
        set { if (!Set(ref _customer, value)) return; if (value is not null) { _quotation.CustomerId = value.Id; _quotation.Buyer = PartySnapshot.Of(value); _quotation.Currency = value.DefaultCurrency; Raise(nameof(Currency)); } Raise(nameof(CustomerSummary)); }
    }
    /// <summary>
    /// Joins only the non-blank parts. For example, a company name and city with an empty postal
    /// code become "Name, City".
    /// </summary>
    public string CustomerSummary => Customer is null ? _services.Localization.Text("No customer selected.") : string.Join(", ", new[] { Customer.CompanyName, Customer.PostalCode, Customer.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public decimal NetTotal => _totals.LineTotalAmount;
    public decimal VatTotal => _totals.TaxTotalAmount;
    public decimal GrandTotal => _totals.GrandTotalAmount;
    /// <summary>
    /// Every change to the search text refilters the list immediately.
    /// </summary>
    public string? SearchText { get => _searchText; set { if (!Set(ref _searchText, value)) return; Reload(); } }

    public void Reload()
    {
        var search = SearchText?.Trim();
        var rows = _services.Quotations.All();
        // A quotation matches if the search text appears in its number, buyer name, status name,
        // the grand total formatted as N2 in the current culture, or any rendering of either date.
        // For example, under a German culture a total of 1234 prints as "1.234,00", so the search
        // "1.234" matches it.
        if (!string.IsNullOrWhiteSpace(search)) rows = rows.Where(q => q.QuotationNumber?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true || q.Buyer?.Name?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true || q.Status.ToString().Contains(search, StringComparison.CurrentCultureIgnoreCase) || q.GrandTotalAmount.ToString("N2").Contains(search, StringComparison.CurrentCultureIgnoreCase) || DateMatches(q.QuotationDate, search) || DateMatches(q.ValidUntil, search)).ToList();
        // The list is cleared and refilled in place because the bound collection instance must
        // stay the same.
        Quotations.Clear(); foreach (var q in rows) Quotations.Add(q);
    }
    /// <summary>
    /// Does substring matching against many date layouts, so partial input such as month and year
    /// or the year alone finds a quotation. In .NET custom formats, "/" becomes the current
    /// culture's date separator.
    /// </summary>
    private static bool DateMatches(DateOnly date, string search) { return new[] { date.ToString("dd.MM.yyyy"), date.ToString("d.M.yyyy"), date.ToString("dd/MM/yyyy"), date.ToString("d/M/yyyy"), date.ToString("MM/dd/yyyy"), date.ToString("M/d/yyyy"), date.ToString("yyyy-MM-dd"), date.ToString("MM/yyyy"), date.ToString("M/yyyy"), date.ToString("MM.yyyy"), date.ToString("M.yyyy"), date.Year.ToString() }.Any(value => value.Contains(search, StringComparison.CurrentCultureIgnoreCase)); }

    /// <summary>
    /// VatOptions is assigned rather than set through Set, so its change is raised by hand.
    /// </summary>
    private void ReloadReferenceData() { Customers.Clear(); foreach (var c in _services.Customers.All()) Customers.Add(c); Products.Clear(); foreach (var p in _services.Products.All()) Products.Add(p); VatOptions = _services.Vat.GetOptions(_services.Company.Get()); Raise(nameof(VatOptions)); }
    /// <summary>
    /// Fields are assigned directly, skipping the Customer and SelectedQuotation setters; the
    /// SelectedQuotation setter would otherwise load a quotation. The seller comes from the company
    /// record and the currency from the last-used setting, and the quotation starts with one
    /// default row.
    /// </summary>
    private void NewQuotation() { var company = _services.Company.Get(); _quotation = new Quotation { Seller = PartySnapshot.Of(company), SmallBusinessRule = company.SmallBusinessRule, Currency = _services.Settings.LastCurrencyOrDefault() }; _customer = null; _selectedQuotation = null; Lines.Clear(); AddLine(); RaiseAll(); RaiseCommands(); }
    private void Load(Quotation quotation)
    {
        _quotation = quotation;
        // The customer is looked up fresh and becomes null if it no longer exists.
        _customer = quotation.CustomerId.HasValue ? _services.Customers.Find(quotation.CustomerId.Value) : null;
        // Rows are built in Position order, and at least one row is always present after this.
        Lines.Clear(); foreach (var line in quotation.Lines.OrderBy(x => x.Position)) Lines.Add(CreateLine(line));
        if (Lines.Count == 0) AddLine();
        Recalculate(); RaiseAll(); RaiseCommands();
    }
    private InvoiceLineViewModel CreateLine(InvoiceLine line) => new(line, VatOptions, Recalculate, Products, _services.Vat);
    /// <summary>
    /// A new row has Position count + 1, quantity 1, UN/ECE unit code C62 and the company's
    /// standard VAT rate. SyncLines then pushes it into the model before the totals are recomputed.
    /// </summary>
    private void AddLine() { var line = new InvoiceLine { Position = Lines.Count + 1, Quantity = 1, UnitCode = "C62", VatPercent = _services.Company.Get().StandardVatRate }; Lines.Add(CreateLine(line)); SyncLines(); Recalculate(); }
    /// <summary>
    /// Positions are renumbered 1..n after removal, because Recalculate matches computed totals to
    /// rows by Position.
    /// </summary>
    private void RemoveLine(InvoiceLineViewModel? line) { if (line is null) return; Lines.Remove(line); for (var i = 0; i < Lines.Count; i++) Lines[i].Position = i + 1; if (Lines.Count == 0) AddLine(); SyncLines(); Recalculate(); }
    /// <summary>
    /// Replaces the model's line list with the row models, so the order of Lines is the order that
    /// gets saved.
    /// </summary>
    private void SyncLines() { _quotation.Lines = Lines.Select(x => x.Model).ToList(); }
    private void Recalculate()
    {
        SyncLines(); _totals = InvoiceCalculator.Calculate(_quotation.Lines, _quotation.SmallBusinessRule);
        // Each row takes the first computed total with its Position. A row without a match keeps
        // its old totals.
        foreach (var line in Lines) { var total = _totals.Lines.FirstOrDefault(x => x.Position == line.Position); if (total is not null) line.ApplyTotals(total); }
        // The grand total is stored on the quotation so the list filter and display can read it
        // without recalculating.
        _quotation.GrandTotalAmount = _totals.GrandTotalAmount; Raise(nameof(NetTotal)); Raise(nameof(VatTotal)); Raise(nameof(GrandTotal));
    }
    private void Save()
    {
        if (Customer is null) { ReportError?.Invoke(_services.Localization.Text("Select a customer.")); return; }
        // A row counts as used if it has a name or a non-zero quantity or price. The default row
        // from AddLine has quantity 1, so it counts even when left blank.
        var lines = Lines.Where(x => !string.IsNullOrWhiteSpace(x.Name) || x.Quantity != 0 || x.UnitPrice != 0).ToList();
        if (lines.Count == 0) { ReportError?.Invoke(_services.Localization.Text("Add at least one quotation line.")); return; }
        // ToList copies the difference first, because Lines is modified inside the loop.
        foreach (var empty in Lines.Except(lines).ToList()) Lines.Remove(empty);
        _quotation.Lines = lines.Select(x => x.Model).ToList();
        // Renumbers the kept lines; for example, kept rows 1 and 3 become 1 and 2.
        for (var i = 0; i < _quotation.Lines.Count; i++) _quotation.Lines[i].Position = i + 1;
        Recalculate(); _services.Quotations.Save(_quotation); Reload(); Raise(nameof(DisplayNumber)); RaiseCommands();
    }

    private void Preview()
    {
        // Saves first. The PDF is only handed to ShowPreview: nothing is written to disk and the
        // status stays the same.
        if (!SaveForOutput()) return;
        try
        {
            var pdf = GenerateQuotationPdf();
            ShowPreview?.Invoke(pdf, _quotation.QuotationNumber, _services.Localization.Text("Quotation preview — no ZUGFeRD XML is created."));
        }
        catch (Exception ex)
        {
            ReportError?.Invoke(_services.Localization.Text("The quotation preview could not be generated.") + "\n\n" + _services.Localization.ErrorDetails(ex));
        }
    }

    private void FinalizeQuotation()
    {
        if (!SaveForOutput()) return;
        byte[] pdf;
        try { pdf = GenerateQuotationPdf(); }
        catch (Exception ex) { ReportError?.Invoke(_services.Localization.Text("The quotation could not be generated.") + "\n\n" + _services.Localization.ErrorDetails(ex)); return; }
        // The suggested file name is the quotation number plus .pdf. A null path means the user
        // cancelled.
        var path = AskWhereToSave?.Invoke(_quotation.QuotationNumber + ".pdf");
        if (path is null) return;
        try
        {
            // The status becomes Final only after the write succeeds. Only I/O and access errors
            // are caught here; others propagate.
            File.WriteAllBytes(path, pdf);
            _quotation.Status = QuotationStatus.Final;
            _services.Quotations.Save(_quotation);
            Reload();
            RaiseCommands();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportError?.Invoke(_services.Localization.Text("The quotation PDF could not be saved.") + "\n\n" + _services.Localization.ErrorDetails(ex));
        }
    }

    private bool SaveForOutput()
    {
        // Save returns nothing and reports its own errors, so success is judged by the quotation
        // having an Id afterwards.
        Save();
        return _quotation.Id > 0;
    }

    private byte[] GenerateQuotationPdf()
    {
        // Builds a throwaway Invoice from the quotation, with the validity date as due date.
        // Cloned lines mean the Invoice shares no line objects with the quotation.
        Recalculate();
        var company = _services.Company.Get();
        var language = _services.Localization.IsGerman ? "de" : "en";
        var preview = new Invoice
        {
            InvoiceNumber = _quotation.QuotationNumber,
            InvoiceDate = _quotation.QuotationDate,
            ServiceDateFrom = _quotation.QuotationDate,
            DueDate = _quotation.ValidUntil,
            Currency = _quotation.Currency,
            Language = language,
            CustomerId = _quotation.CustomerId,
            Seller = _quotation.Seller,
            Buyer = _quotation.Buyer,
            SmallBusinessRule = _quotation.SmallBusinessRule,
            Notes = _quotation.Notes,
            Lines = _quotation.Lines.Select(CloneLine).ToList(),
            GrandTotalAmount = _quotation.GrandTotalAmount,
            BankName = company.BankName,
            Iban = company.Iban,
            Bic = company.Bic,
            FooterText = company.FooterText,
            LogoPath = company.LogoPath
        };
        var descriptor = InvoiceDescriptorMapper.ToDescriptor(preview);
        // Bank accounts, the payment reference and mapped notes are removed, so the document shows
        // no payment details. Only the quotation's trimmed notes are added back.
        descriptor.CreditorBankAccounts.Clear();
        descriptor.PaymentReference = null;
        descriptor.Notes.Clear();
        if (!string.IsNullOrWhiteSpace(_quotation.Notes)) descriptor.Notes.Add(new s2industries.ZUGFeRD.Note(_quotation.Notes.Trim(), null, null));
        var theme = InvoiceThemeFactory.For(company, preview);
        // Product descriptions are printed unless the setting turns them off; the default is on.
        theme.ShowProductDescriptions = _services.Settings.GetBoolean(SettingsRepository.PrintProductDescriptionOnQuotation, true);
        // Overrides the invoice captions with quotation wording in German or English to match the
        // UI language.
        theme.Labels["invoice"] = language == "de" ? "Angebot" : "Quotation";
        theme.Labels["invoice_no"] = language == "de" ? "Angebotsnr." : "Quotation no.";
        theme.Labels["date"] = language == "de" ? "Angebotsdatum" : "Quotation date";
        theme.Labels["due_date"] = language == "de" ? "Gültig bis" : "Valid until";
        theme.Labels["buyer"] = language == "de" ? "Angebot an" : "Quotation for";
        theme.Labels["amount_due"] = language == "de" ? "Gesamtbetrag" : "Total";
        return UblToZugferd.Pdf.QuestPdfInvoiceRenderer.Render(descriptor, theme);
    }

    private void CreateOrOpenInvoice()
    {
        if (_quotation.Id == 0) return;
        // A converted quotation opens its existing invoice instead of creating a second one.
        if (_quotation.Status == QuotationStatus.Converted)
        {
            if (_quotation.CreatedInvoiceId is not { } invoiceId) return;
            var existing = _services.Invoices.Find(invoiceId);
            if (existing is null) { ReportError?.Invoke(_services.Localization.Text("The invoice created from this quotation could not be found.")); return; }
            InvoiceCreated?.Invoke(existing);
            return;
        }
        // The question is built in both languages here rather than looked up through Text.
        var question = _services.Localization.IsGerman ? "Eine Rechnung aus Angebot " + _quotation.QuotationNumber + " erstellen?" : "Create an invoice from quotation " + _quotation.QuotationNumber + "?";
        if (Confirm?.Invoke(question) != true) return;
        if (!SaveForOutput()) return;

        var company = _services.Company.Get();
        // The invoice is dated today and falls due 14 days later, so the 3rd of a month gives the
        // 17th.
        var invoiceDate = DateOnly.FromDateTime(DateTime.Today);
        var invoice = new Invoice
        {
            Status = InvoiceStatus.Draft,
            InvoiceDate = invoiceDate,
            ServiceDateFrom = invoiceDate,
            DueDateRule = DueDateRule.Days14,
            DueDate = invoiceDate.AddDays(14),
            Currency = _quotation.Currency,
            Language = _services.Settings.Get(SettingsRepository.InvoiceLanguage) ?? "de",
            CustomerId = _quotation.CustomerId,
            Seller = _quotation.Seller,
            Buyer = _quotation.Buyer,
            SmallBusinessRule = _quotation.SmallBusinessRule,
            Notes = _quotation.Notes,
            BankName = company.BankName,
            Iban = company.Iban,
            Bic = company.Bic,
            FooterText = company.FooterText,
            LogoPath = company.LogoPath,
            Lines = _quotation.Lines.Select(CloneLine).ToList(),
            GrandTotalAmount = _quotation.GrandTotalAmount
        };
        // The draft is saved before its Id is recorded as CreatedInvoiceId and the quotation is
        // marked Converted.
        _services.Invoices.SaveDraft(invoice);
        _quotation.Status = QuotationStatus.Converted;
        _quotation.CreatedInvoiceId = invoice.Id;
        _services.Quotations.Save(_quotation);
        Reload();
        // Switches the button caption to "Open invoice".
        Raise(nameof(CreateInvoiceActionText));
        RaiseCommands();
        InvoiceCreated?.Invoke(invoice);
    }

    private void Delete()
    {
        if (_quotation.Id == 0) return;
        // The quotation number is concatenated before the Text lookup, so the localizer receives
        // the full sentence.
        var question = _services.Localization.Text("Delete quotation " + _quotation.QuotationNumber + "? This action cannot be undone.");
        if (Confirm?.Invoke(question) != true) return;
        _services.Quotations.Delete(_quotation.Id);
        // Resets the editor to a blank quotation, then refreshes the list so the deleted row
        // disappears.
        NewQuotation();
        Reload();
    }

    /// <summary>
    /// Copies the listed input fields into a new InvoiceLine, so the invoice and quotation do not
    /// share line objects.
    /// </summary>
    private static InvoiceLine CloneLine(InvoiceLine x) => new()
    {
        Position = x.Position,
        ProductId = x.ProductId,
        ProductCode = x.ProductCode,
        Name = x.Name,
        Description = x.Description,
        Quantity = x.Quantity,
        UnitCode = x.UnitCode,
        CustomUnitName = x.CustomUnitName,
        LineType = x.LineType,
        UnitPrice = x.UnitPrice,
        DiscountPercent = x.DiscountPercent,
        VatTreatment = x.VatTreatment,
        VatPercent = x.VatPercent,
        ExemptionReason = x.ExemptionReason
    };

    /// <summary>
    /// Re-evaluates CanExecute for the commands whose predicates depend on _quotation.
    /// </summary>
    private void RaiseCommands() { PreviewCommand.RaiseCanExecuteChanged(); FinalizeCommand.RaiseCanExecuteChanged(); CreateInvoiceCommand.RaiseCanExecuteChanged(); DeleteCommand.RaiseCanExecuteChanged(); }
    /// <summary>
    /// Raised after _quotation is replaced wholesale, so every bound property rereads the new
    /// model.
    /// </summary>
    private void RaiseAll() { Raise(nameof(DisplayNumber)); Raise(nameof(CreateInvoiceActionText)); Raise(nameof(QuotationDate)); Raise(nameof(ValidUntil)); Raise(nameof(Currency)); Raise(nameof(Notes)); Raise(nameof(Customer)); Raise(nameof(CustomerSummary)); Raise(nameof(NetTotal)); Raise(nameof(VatTotal)); Raise(nameof(GrandTotal)); Raise(nameof(SelectedQuotation)); }
}
