/*
 * Edits one invoice draft by binding form properties to a mutable Invoice held in _invoice, and
 * most edits end in Recalculate, which rebuilds totals, the VAT breakdown and validation issues.
 * Reset builds a fresh draft from the saved company and remembered choices. Load and LoadCopy swap
 * in an existing or copied invoice, and ShowLoaded then wraps its lines in line view models. The
 * view supplies the Confirm, ReportError, AskWhereToSave and ShowPreview delegates, and saving,
 * previewing, deleting and finalising (as PDF or as XRechnung XML) go through the AppServices
 * repositories. Finalising puts the next number on the invoice, validates, generates documents and
 * asks for confirmation; every early exit clears the number again, so the invoice keeps it only
 * once CompleteFinalisation runs.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using UblToZugferd.PdfA;
using ZugferdApp.App.Mvvm;
using ZugferdApp.App.Services;
using ZugferdApp.Core.Calculation;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Numbering;
using ZugferdApp.Core.Validation;
using ZugferdApp.Core.Vat;
using ZugferdApp.Data;
using ZugferdApp.Zugferd;

namespace ZugferdApp.App.ViewModels;

public sealed class InvoiceViewModel : ObservableObject
{
    /// <summary>
    /// Monthly number of finalised invoices allowed without a valid licence. Both finalise paths
    /// refuse once the current month's count is at least this value, so with 10 already finalised
    /// the eleventh attempt is blocked.
    /// </summary>
    private const int FreeMonthlyInvoiceLimit = 10;

    private readonly AppServices _services;
    /// <summary>
    /// Reassigned from DueDateOption.All when the language changes, before DueDateOptions is
    /// raised, so the bound list is read again.
    /// </summary>
    private IReadOnlyList<DueDateOption> _dueDateOptions = DueDateOption.All;
    private Company _company;
    private Invoice _invoice;
    /// <summary>
    /// Result of the last InvoiceCalculator.Calculate call. The summary properties,
    /// GenerateDocuments and CompleteFinalisation all read it, so it reflects the lines only as of
    /// the last Recalculate.
    /// </summary>
    private InvoiceTotals _totals;
    private Customer _customer;
    private string _status;
    /// <summary>
    /// Mirrors whether the invoice has a service end date. Reset clears it and Load sets it from
    /// the loaded invoice, both without going through the HasPeriod setter.
    /// </summary>
    private bool _hasPeriod;
    private string _customerSearch;
    /// <summary>
    /// True while ReloadCustomers clears and refills CustomerChoices. The Customer setter ignores
    /// writes during that time, so selection changes caused by rebuilding the list never reach the
    /// invoice.
    /// </summary>
    private bool _reloading;

    public InvoiceViewModel(AppServices services)
    {
        _services = services;
        // The handler rebuilds the translated option lists and line labels.
        _services.Localization.LanguageChanged += OnLanguageChanged;
        _company = services.Company.Get();
        VatOptions = _services.Vat.GetOptions(_company);
        // AddLine returns the new line view model, so it is wrapped to fit the parameterless
        // action.
        AddLineCommand = new RelayCommand(() => AddLine());
        RemoveLineCommand = new RelayCommand<InvoiceLineViewModel>(RemoveLine);
        SaveDraftCommand = new RelayCommand(SaveDraft);
        PreviewCommand = new RelayCommand(Preview);
        FinaliseCommand = new RelayCommand(Finalise);
        XRechnungCommand = new RelayCommand(FinaliseXRechnung);
        NewCommand = new RelayCommand(() => Reset());
        // Enabled only once the invoice has a positive Id. Every place that saves, loads or
        // replaces _invoice calls RaiseCanExecuteChanged so the button follows.
        DeleteCommand = new RelayCommand(DeleteInvoice, () => _invoice?.Id > 0);
        // Settings are read before Reset builds the first draft.
        RefreshSettings();
        Reset();
    }

    public IReadOnlyList<VatTreatmentOption> VatOptions { get; private set; }

    public IReadOnlyList<DueDateOption> DueDateOptions => _dueDateOptions;

    public ObservableCollection<InvoiceLineViewModel> Lines { get; } = new();
    public ObservableCollection<ValidationMessage> Issues { get; } = new();
    public ObservableCollection<VatBreakdownRow> VatBreakdown { get; } = new();
    public IReadOnlyList<string> Currencies { get; } = new[]
    {
        "EUR", "CHF", "GBP", "USD", "PLN", "SEK", "DKK", "CZK"
    };

    public IReadOnlyList<LanguageOption> Languages { get; } = LanguageOption.All;

    public ObservableCollection<Customer> CustomerChoices { get; } = new();
    public ObservableCollection<Product> ProductChoices { get; } = new();

    public RelayCommand AddLineCommand { get; }
    public RelayCommand<InvoiceLineViewModel> RemoveLineCommand { get; }
    public RelayCommand SaveDraftCommand { get; }
    public RelayCommand PreviewCommand { get; }
    public RelayCommand FinaliseCommand { get; }
    public RelayCommand XRechnungCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand DeleteCommand { get; }

    private bool _isXRechnungEnabled;
    public bool IsXRechnungEnabled
    {
        get => _isXRechnungEnabled;
        private set => Set(ref _isXRechnungEnabled, value);
    }

    /// <summary>
    /// Public so the owner can re-read the XRechnung flag after settings change. It defaults to
    /// false when the setting is absent.
    /// </summary>
    public void RefreshSettings()
    {
        IsXRechnungEnabled = _services.Settings.GetBoolean("invoice.enableXRechnung", false);
    }

    /// <summary>
    /// Supplied by the view. When a delegate is unset, ?.Invoke yields null: a missing Confirm
    /// counts as a cancel because callers test for != true, and a missing ReportError drops the
    /// message.
    /// </summary>
    public Func<string, bool> Confirm { get; set; }
    public Action<string> ReportError { get; set; }
    public Func<string, string> AskWhereToSave { get; set; }
    public Func<string, string> AskWhereToSaveXRechnung { get; set; }
    public Action<byte[], string, string> ShowPreview { get; set; }

    public Invoice Invoice => _invoice;

    /// <summary>
    /// The due date is recomputed from the rule before the service date is moved by product lead
    /// times. Both depend on the new invoice date, and Recalculate runs last so validation sees the
    /// final dates.
    /// </summary>
    public DateTime InvoiceDate
    {
        get => _invoice.InvoiceDate.ToDateTime(TimeOnly.MinValue);
        set
        {
            _invoice.InvoiceDate = DateOnly.FromDateTime(value);
            ApplyDueDateRule();
            Raise(nameof(InvoiceDate));
            UpdateDeliveryDateFromProducts();
            Recalculate();
        }
    }

    /// <summary>
    /// A value typed here can be overwritten later by UpdateDeliveryDateFromProducts when the
    /// invoice date or the chosen products change.
    /// </summary>
    public DateTime ServiceDateFrom
    {
        get => _invoice.ServiceDateFrom.ToDateTime(TimeOnly.MinValue);
        set
        {
            _invoice.ServiceDateFrom = DateOnly.FromDateTime(value);
            Raise(nameof(ServiceDateFrom));
            Recalculate();
        }
    }

    public DateTime? ServiceDateTo
    {
        get => _invoice.ServiceDateTo?.ToDateTime(TimeOnly.MinValue);
        set
        {
            _invoice.ServiceDateTo = value.HasValue ? DateOnly.FromDateTime(value.Value) : null;
            Raise(nameof(ServiceDateTo));
            Recalculate();
        }
    }

    /// <summary>
    /// Set returns false when the value is unchanged, which skips the work. Switching on starts the
    /// period as a one-day range ending on ServiceDateFrom; switching off removes the end date.
    /// </summary>
    public bool HasPeriod
    {
        get => _hasPeriod;
        set
        {
            if (!Set(ref _hasPeriod, value))
            {
                return;
            }

            _invoice.ServiceDateTo = value ? _invoice.ServiceDateFrom : null;
            Raise(nameof(ServiceDateTo));
            Recalculate();
        }
    }

    /// <summary>
    /// The getter returns null when no option carries the invoice's rule. A null from the view is
    /// ignored so the rule is not cleared.
    /// </summary>
    public DueDateOption SelectedDueDateRule
    {
        get => DueDateOptions.FirstOrDefault(o => o.Rule == _invoice.DueDateRule);
        set
        {
            if (value is null)
            {
                return;
            }

            _invoice.DueDateRule = value.Rule;
            ApplyDueDateRule();
            Raise(nameof(SelectedDueDateRule));
            Recalculate();
        }
    }

    /// <summary>
    /// The new date is kept. If it differs from what the current rule gives for the invoice date
    /// (or the rule gives no date), the rule becomes Custom. For example, if the rule yields 15
    /// March and the user picks 20 March, the selector switches to Custom.
    /// </summary>
    public DateTime DueDate
    {
        get => _invoice.DueDate.ToDateTime(TimeOnly.MinValue);
        set
        {
            var date = DateOnly.FromDateTime(value);
            if (_invoice.DueDate == date)
            {
                return;
            }

            _invoice.DueDate = date;
            var ruled = DueDateRules.Apply(_invoice.DueDateRule, _invoice.InvoiceDate);
            if (ruled != date)
            {
                _invoice.DueDateRule = DueDateRule.Custom;
                Raise(nameof(SelectedDueDateRule));
            }

            Raise(nameof(DueDate));
            Recalculate();
        }
    }

    /// <summary>
    /// Null is stored as an empty string, so the model never holds a null currency from this
    /// setter.
    /// </summary>
    public string Currency
    {
        get => _invoice.Currency;
        set
        {
            _invoice.Currency = value ?? string.Empty;
            Raise(nameof(Currency));
            Recalculate();
        }
    }

    /// <summary>
    /// The getter returns null if the invoice's language code is not among Languages. A null from
    /// the view is ignored.
    /// </summary>
    public LanguageOption SelectedLanguage
    {
        get => Languages.FirstOrDefault(l => l.Code == _invoice.Language);
        set
        {
            if (value is null)
            {
                return;
            }

            _invoice.Language = value.Code;
            Raise(nameof(SelectedLanguage));
            Recalculate();
        }
    }

    public string BuyerReference
    {
        get => _invoice.BuyerReference;
        set
        {
            _invoice.BuyerReference = value;
            Raise(nameof(BuyerReference));
            Recalculate();
        }
    }

    /// <summary>
    /// This setter and Notes do not call Recalculate, so the issue list is refreshed only by the
    /// next edit that does.
    /// </summary>
    public string PurchaseOrderNumber
    {
        get => _invoice.PurchaseOrderNumber;
        set
        {
            _invoice.PurchaseOrderNumber = value;
            Raise(nameof(PurchaseOrderNumber));
        }
    }

    public string Notes
    {
        get => _invoice.Notes;
        set
        {
            _invoice.Notes = value;
            Raise(nameof(Notes));
        }
    }

    /// <summary>
    /// Choosing a customer overwrites the buyer snapshot, currency, due date rule and early payment
    /// terms with the customer's defaults. Setting null leaves the previous buyer data on the
    /// invoice and only refreshes the summary.
    /// </summary>
    public Customer Customer
    {
        get => _customer;
        set
        {
            if (_reloading)
            {
                return;
            }

            if (!Set(ref _customer, value))
            {
                return;
            }

            if (value is not null)
            {
                _invoice.CustomerId = value.Id;
                _invoice.Buyer = PartySnapshot.Of(value);
                _invoice.Currency = value.DefaultCurrency;
                _invoice.DueDateRule = DueDateRules.FromDays(value.DefaultPaymentTermDays);
                _invoice.EarlyPaymentDiscountPercent = value.EarlyPaymentDiscountPercent;
                _invoice.EarlyPaymentDiscountDays = value.EarlyPaymentDiscountDays;
                // When the payment term days match no predefined rule, the due date is set
                // directly. For example, 1 March plus 45 days gives 15 April.
                if (_invoice.DueDateRule == DueDateRule.Custom)
                {
                    _invoice.DueDate = _invoice.InvoiceDate.AddDays(value.DefaultPaymentTermDays);
                }
                else
                {
                    ApplyDueDateRule();
                }
                Raise(nameof(Currency));
                Raise(nameof(SelectedDueDateRule));
                Raise(nameof(DueDate));
            }

            Raise(nameof(BuyerSummary));
            Recalculate();
        }
    }

    /// <summary>
    /// Shows a placeholder while the buyer name is empty. Otherwise the address lines are joined
    /// and blank parts dropped; postal code and city are trimmed together, so an empty postal code
    /// with "Berlin" gives "Berlin" and no leading space.
    /// </summary>
    public string BuyerSummary
    {
        get
        {
            if (_invoice.Buyer.Name.Length == 0)
            {
                return _services.Localization.Text("No customer selected.");
            }

            return string.Join(Environment.NewLine, new[]
            {
                _invoice.Buyer.Name,
                _invoice.Buyer.Street,
                $"{_invoice.Buyer.PostalCode} {_invoice.Buyer.City}".Trim(),
                _invoice.Buyer.Country,
                _invoice.Buyer.VatNumber
            }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
    }

    /// <summary>
    /// Each changed search term reruns the customer search. Repeating the same term does nothing
    /// because Set reports no change.
    /// </summary>
    public string CustomerSearch
    {
        get => _customerSearch;
        set
        {
            if (!Set(ref _customerSearch, value))
            {
                return;
            }

            ReloadCustomers(value);
        }
    }

    /// <summary>
    /// Absolute values are summed, so discounts of -5.00 and -2.50 give 7.50 whatever sign the
    /// calculator uses.
    /// </summary>
    public decimal DiscountTotalAmount => _totals.Lines.Sum(line => Math.Abs(line.DiscountAmount));
    public bool HasDiscount => DiscountTotalAmount != 0m;
    public decimal LineTotalAmount => _totals.LineTotalAmount;
    public decimal TaxTotalAmount => _totals.TaxTotalAmount;
    public decimal GrandTotalAmount => _totals.GrandTotalAmount;
    public bool HasIssues => Issues.Count > 0;
    /// <summary>
    /// Only error-severity issues block. Warnings are allowed, and an empty issue list gives true.
    /// </summary>
    public bool CanFinalise => Issues.All(m => m.Severity != ValidationSeverity.Error);
    /// <summary>
    /// Computed from _company on every read. It is raised after finalisation once the company has
    /// been reloaded.
    /// </summary>
    public string NextInvoiceNumber => InvoiceNumbering.Next(_company);
    public bool SmallBusinessRule => _invoice.SmallBusinessRule;

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    private void OnLanguageChanged(object sender, EventArgs e)
    {
        // Rebuild everything that holds already-translated text, not just the next
        // lines you open.
        _dueDateOptions = DueDateOption.All;
        // Each open line gets the new option list so its VAT labels match the language.
        VatOptions = _services.Vat.GetOptions(_company);

        foreach (var line in Lines)
        {
            line.RefreshLocalization(VatOptions);
        }

        Raise(nameof(DueDateOptions));
        Raise(nameof(SelectedDueDateRule));
        Raise(nameof(VatOptions));
        Raise(nameof(BuyerSummary));
        Recalculate();
    }

    /// <summary>
    /// The company is re-read so that seller, bank and footer data and the VAT options reflect the
    /// latest saved company details. A new Invoice object replaces the old one instead of being
    /// cleared field by field.
    /// </summary>
    private void Reset()
    {
        _company = _services.Company.Get();
        VatOptions = _services.Vat.GetOptions(_company);
        Raise(nameof(VatOptions));
        var today = DateOnly.FromDateTime(DateTime.Today);
        _invoice = new Invoice
        {
            InvoiceDate = today,
            ServiceDateFrom = today,
            // Start from what the user used last time rather than a value buried in code.
            Currency = _services.Settings.LastCurrencyOrDefault(),
            DueDateRule = _services.Settings.LastDueDateRuleOrDefault(),
            Language = _services.Settings.Get(SettingsRepository.InvoiceLanguage) ?? "de",
            Seller = PartySnapshot.Of(_company),
            SmallBusinessRule = _company.SmallBusinessRule,
            BankName = _company.BankName,
            Iban = _company.Iban,
            Bic = _company.Bic,
            FooterText = _company.FooterText,
            LogoPath = _company.LogoPath
        };

        // Fills in the due date from the remembered rule and today's date.
        ApplyDueDateRule();
        // The fields are written directly to bypass the setters' defaulting logic; RaiseHeader
        // below notifies the view of everything at once.
        _customer = null;
        _hasPeriod = false;
        Lines.Clear();
        ReloadCustomers(null);
        ReloadProducts();
        RaiseHeader();
        Status = null;
        DeleteCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Opens a saved draft in the editor; a finalised invoice is not opened for editing.</summary>
    public void Load(Invoice invoice)
    {
        // A finalised invoice is reported and refused, and the editor keeps its current draft.
        ArgumentNullException.ThrowIfNull(invoice);
        if (invoice.Status == InvoiceStatus.Final)
        {
            ReportError?.Invoke(_services.Localization.Text("A finalised invoice cannot be edited."));
            return;
        }

        // Reset clears Lines and reloads the lists first. The given object then becomes the edited
        // instance itself, so later edits change it directly.
        Reset();
        _invoice = invoice;
        _hasPeriod = invoice.ServiceDateTo.HasValue;
        ShowLoaded();
        // Set after ShowLoaded because Reset cleared the status.
        Status = _services.Localization.Text("Draft reopened.");
    }

    /// <summary>Starts a new draft dated today with the buyer, references, notes and lines of an existing invoice.</summary>
    public void LoadCopy(Invoice source)
    {
        // Reset supplies today's dates, the current seller and bank data, and the new draft's Id,
        // number and status. Only the buyer, terms, references, notes and lines come from the
        // source.
        ArgumentNullException.ThrowIfNull(source);
        Reset();
        _invoice.CustomerId = source.CustomerId;
        _invoice.Buyer = CloneParty(source.Buyer);
        _invoice.Currency = source.Currency;
        _invoice.Language = source.Language;
        _invoice.DueDateRule = source.DueDateRule;
        _invoice.EarlyPaymentDiscountPercent = source.EarlyPaymentDiscountPercent;
        _invoice.EarlyPaymentDiscountDays = source.EarlyPaymentDiscountDays;
        _invoice.CustomerReference = source.CustomerReference;
        _invoice.PurchaseOrderNumber = source.PurchaseOrderNumber;
        _invoice.ContractNumber = source.ContractNumber;
        _invoice.BuyerReference = source.BuyerReference;
        _invoice.InternalReference = source.InternalReference;
        _invoice.Notes = source.Notes;
        // The lines are cloned so that editing the copy leaves the source invoice's lines
        // unchanged.
        _invoice.Lines = source.Lines.Select(CloneLine).ToList();
        // The copied rule is applied to today's invoice date, not to the source's date.
        ApplyDueDateRule();
        ShowLoaded();
    }

    /// <summary>Shows the customer and lines of the invoice now in the editor.</summary>
    private void ShowLoaded()
    {
        // The customer is looked up again by id. It stays null when the invoice has no customer id
        // or the lookup finds nothing.
        _customer = _invoice.CustomerId is { } id ? _services.Customers.Find(id) : null;
        foreach (var line in _invoice.Lines)
        {
            // Expects Lines to be empty, since callers run Reset first. Each line view model calls
            // back into Recalculate and OnProductSelected.
            Lines.Add(new InvoiceLineViewModel(line, VatOptions, Recalculate, ProductChoices, _services.Vat, OnProductSelected));
        }

        // Makes sure the loaded customer appears in the choices so the selector can show it.
        ReloadCustomers(null);
        RaiseHeader();
        Recalculate();
        DeleteCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Copies the party field by field into a new object so the draft does not share it with the
    /// source invoice.
    /// </summary>
    private static PartySnapshot CloneParty(PartySnapshot source) => new()
    {
        Name = source.Name,
        ContactPerson = source.ContactPerson,
        Street = source.Street,
        PostalCode = source.PostalCode,
        City = source.City,
        Country = source.Country,
        VatNumber = source.VatNumber,
        TaxNumber = source.TaxNumber,
        Email = source.Email,
        Phone = source.Phone
    };

    /// <summary>
    /// Copies the editable line data. Each cloned line is a new object owned by the new draft.
    /// </summary>
    private static InvoiceLine CloneLine(InvoiceLine source) => new()
    {
        Position = source.Position,
        ProductId = source.ProductId,
        ProductCode = source.ProductCode,
        Name = source.Name,
        Description = source.Description,
        Quantity = source.Quantity,
        UnitCode = source.UnitCode,
        CustomUnitName = source.CustomUnitName,
        LineType = source.LineType,
        UnitPrice = source.UnitPrice,
        DiscountPercent = source.DiscountPercent,
        VatTreatment = source.VatTreatment,
        VatPercent = source.VatPercent,
        ExemptionReason = source.ExemptionReason
    };

    /// <summary>
    /// Position is Lines.Count + 1, so a fourth line gets position 4 and positions stay 1-based and
    /// contiguous. The VAT default comes from the company before the view model reads the line.
    /// </summary>
    private InvoiceLineViewModel AddLine()
    {
        var line = new InvoiceLine
        {
            Position = Lines.Count + 1,
            UnitCode = string.Empty
        };
        _services.Vat.ApplyCompanyDefault(line, _company);
        var vm = new InvoiceLineViewModel(line, VatOptions, Recalculate, ProductChoices,
            _services.Vat, OnProductSelected);
        // The line goes into both Lines and the model's Lines. The two must stay in step because
        // Recalculate pairs them by Position.
        Lines.Add(vm);
        _invoice.Lines.Add(line);
        Recalculate();
        return vm;
    }

    /// <summary>
    /// Removes the line from both collections, then renumbers. The delivery date is reconsidered
    /// because the removed product may have had the longest lead time.
    /// </summary>
    private void RemoveLine(InvoiceLineViewModel line)
    {
        Lines.Remove(line);
        _invoice.Lines.Remove(line.Model);
        Renumber();
        Recalculate();
        UpdateDeliveryDateFromProducts();
    }

    /// <summary>
    /// Closes gaps after a removal: removing position 2 of 3 turns the old position 3 into 2, which
    /// keeps Recalculate's Position match finding each line's totals.
    /// </summary>
    private void Renumber()
    {
        for (var i = 0; i < Lines.Count; i++)
        {
            Lines[i].Position = i + 1;
        }
    }

    private void Recalculate()
    {
        // Totals come from the model lines and the small business flag, not from the view models.
        _totals = InvoiceCalculator.Calculate(_invoice.Lines, _invoice.SmallBusinessRule);

        foreach (var line in Lines)
        {
            // A view model whose Position has no total row keeps its previous totals.
            var total = _totals.Lines.FirstOrDefault(l => l.Position == line.Position);
            if (total is not null)
            {
                line.ApplyTotals(total);
            }
        }

        // The breakdown and the issues are rebuilt wholesale, so the bound lists always hold
        // exactly the latest result.
        VatBreakdown.Clear();
        foreach (var row in _totals.VatBreakdown)
        {
            VatBreakdown.Add(row);
        }

        Issues.Clear();
        // This validation runs without the number-uniqueness check; that check is made only when
        // finalising.
        foreach (var message in InvoiceValidator.Validate(_invoice).Messages)
        {
            Issues.Add(message);
        }

        Raise(nameof(DiscountTotalAmount));
        Raise(nameof(HasDiscount));
        Raise(nameof(LineTotalAmount));
        Raise(nameof(TaxTotalAmount));
        Raise(nameof(GrandTotalAmount));
        Raise(nameof(HasIssues));
        Raise(nameof(CanFinalise));
        FinaliseCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A line's lead time comes from its selected product, else from the product in ProductChoices
    /// with its model's ProductId, else 1; with no lines the default is also 1. A maximum of 1 or
    /// less means same-day, so lead times 1 and 3 put the service date three days after the invoice
    /// date.
    /// </summary>
    private void UpdateDeliveryDateFromProducts()
    {
        var maxLeadTime = Lines.Select(l => l.SelectedProduct?.LeadTimeDays ??
            (l.Model.ProductId is { } id
                ? ProductChoices.FirstOrDefault(p => p.Id == id)?.LeadTimeDays
                : null) ?? 1)
            .DefaultIfEmpty(1)
            .Max();
        var days = maxLeadTime <= 1 ? 0 : maxLeadTime;

        var date = _invoice.InvoiceDate.AddDays(days);
        // Returning early when nothing changed avoids a second Recalculate and needless
        // notifications.
        if (_invoice.ServiceDateFrom == date)
        {
            return;
        }

        _invoice.ServiceDateFrom = date;
        // With a period enabled, the end date moves with the start, giving a one-day range.
        if (_hasPeriod)
        {
            _invoice.ServiceDateTo = date;
        }

        Raise(nameof(ServiceDateFrom));
        Raise(nameof(ServiceDateTo));
        Recalculate();
    }

    private void ApplyDueDateRule()
    {
        // When the rule yields no date, the current due date is kept. DueDate is raised in either
        // case.
        var ruled = DueDateRules.Apply(_invoice.DueDateRule, _invoice.InvoiceDate);
        if (ruled is { } due)
        {
            _invoice.DueDate = due;
        }

        Raise(nameof(DueDate));
    }

    private void ReloadCustomers(string term)
    {
        _reloading = true;
        try
        {
            CustomerChoices.Clear();
            // The search returns at most 50 customers.
            foreach (var customer in _services.Customers.Search(term, 50))
            {
                CustomerChoices.Add(customer);
            }

            // With no selection the method returns here: the finally still clears the flag, but
            // Customer is not raised.
            if (_customer is null)
            {
                return;
            }

            var existing = CustomerChoices.FirstOrDefault(c => c.Id == _customer.Id);
            if (existing is null)
            {
                // A selected customer missing from the search results is put at the top so the
                // selector can still show it.
                CustomerChoices.Insert(0, _customer);
            }
            else
            {
                // Replacing the listed copy with the current object makes the selection stick.
                CustomerChoices[CustomerChoices.IndexOf(existing)] = _customer;
            }
        }
        finally
        {
            // Cleared in finally so that a failing search does not leave the Customer setter
            // permanently disabled.
            _reloading = false;
        }

        // Re-notifies the view after the list has changed so the selector points at the current
        // object.
        Raise(nameof(Customer));
    }

    /// <summary>
    /// The whole product list is replaced, so stock levels changed by finalisation become visible.
    /// </summary>
    private void ReloadProducts()
    {
        ProductChoices.Clear();
        foreach (var product in _services.Products.All())
        {
            ProductChoices.Add(product);
        }
    }

    private void SaveDraft()
    {
        SaveDraftInternal(showStatus: true);
    }

    /// <summary>
    /// After persisting, the currency, due date rule and language are remembered as defaults for
    /// the next Reset. DeleteCommand is re-evaluated because the save may have given the draft an
    /// Id.
    /// </summary>
    private void SaveDraftInternal(bool showStatus)
    {
        _services.Invoices.SaveDraft(_invoice);
        RememberChoices();
        if (showStatus)
        {
            Status = _services.Localization.Text("Draft saved.");
        }

        DeleteCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Choosing a product moves the service date and then saves the draft without a status message.
    /// A save failure is reported instead of thrown back into the line view model.
    /// </summary>
    private void OnProductSelected()
    {
        UpdateDeliveryDateFromProducts();
        try
        {
            SaveDraftInternal(showStatus: false);
        }
        catch (Exception ex)
        {
            ReportError?.Invoke(_services.Localization.Text("The draft could not be saved.\n\n" + _services.Localization.ErrorDetails(ex)));
        }
    }

    private void DeleteInvoice()
    {
        // Unsaved drafts have nothing to delete.
        if (_invoice.Id <= 0)
        {
            return;
        }

        // Falls back to a generic label when the draft has no number yet.
        var number = !string.IsNullOrWhiteSpace(_invoice.InvoiceNumber) ? _invoice.InvoiceNumber : _services.Localization.Text("this draft");
        var message = _services.Localization.Text("Are you sure you want to permanently delete invoice " + number + "? This action cannot be undone.");
        // Anything but an explicit true, including a missing Confirm delegate, cancels.
        if (Confirm?.Invoke(message) != true)
        {
            return;
        }

        try
        {
            _services.Invoices.DeleteInvoice(_invoice.Id);

            // A finalised invoice already reduced stock once. Restore it once its rows are removed.
            if (_invoice.Status == InvoiceStatus.Final)
            {
                // Quantities are summed per product, and only products with inventory tracking are
                // adjusted. This is the positive counterpart of the deduction in
                // CompleteFinalisation.
                foreach (var group in _invoice.Lines.Where(l => l.ProductId is > 0).GroupBy(l => l.ProductId!.Value))
                {
                    var product = _services.Products.Find(group.Key);
                    if (product?.TrackInventory == true)
                    {
                        _services.Products.AdjustOnHand(group.Key, group.Sum(l => l.Quantity));
                    }
                }
            }

            // The editor starts a fresh draft so the deleted invoice is no longer shown.
            Reset();
            Status = _services.Localization.Text("Invoice deleted.");
        }
        catch (Exception ex)
        {
            ReportError?.Invoke(_services.Localization.Text("The invoice could not be deleted.\n\n" + _services.Localization.ErrorDetails(ex)));
        }
    }

    private void Preview()
    {
        // The draft is saved before rendering. If the save fails, no preview is produced.
        try
        {
            SaveDraftInternal(showStatus: false);
        }
        catch (Exception ex)
        {
            ReportError?.Invoke(_services.Localization.Text("The draft could not be saved.\n\n" + _services.Localization.ErrorDetails(ex)));
            return;
        }

        // The company is re-read so the shown number follows the latest numbering state. The
        // number is placed on the invoice only so the rendered document carries it.
        _company = _services.Company.Get();
        var reservedNumber = InvoiceNumbering.Next(_company);
        _invoice.InvoiceNumber = reservedNumber;
        try
        {
            var documents = GenerateDocuments();
            ShowPreview?.Invoke(documents.Pdf, reservedNumber,
                _services.Localization.Text(CanFinalise
                    ? "This is exactly what will be archived and sent."
                    : "Draft preview — this invoice cannot be finalised until the problems are fixed."));
        }
        catch (Exception ex)
        {
            ReportError?.Invoke(_services.Localization.Text("The preview could not be generated.\n\n" + _services.Localization.ErrorDetails(ex)));
        }
        finally
        {
            // A preview only shows the number; the draft keeps none.
            _invoice.InvoiceNumber = null;
        }
    }

    private void Finalise()
    {
        // --- Licence & Quota Check ---
        if (!_services.License.HasValidLicense && _services.Invoices.CountFinalisedInCurrentMonth() >= FreeMonthlyInvoiceLimit)
        {
            ReportError?.Invoke(_services.Localization.Text("Your demo quota of 10 invoices for this month has been used up. You can finalise more invoices next month, or contact sales@vendor.example to sign up for a licence and remove the monthly limit."));
            return;
        }

        _company = _services.Company.Get();
        // The number is set before validation so the validator can check it through
        // IsInvoiceNumberFree, which excludes this invoice's own Id.
        var number = InvoiceNumbering.Next(_company);
        _invoice.InvoiceNumber = number;

        var check = InvoiceValidator.Validate(_invoice, candidate => _services.Invoices.IsInvoiceNumberFree(candidate, _invoice.Id));
        if (!check.IsValid)
        {
            _invoice.InvoiceNumber = null;
            ReportError?.Invoke(FriendlyValidationMessageBuilder.Build(
                check,
                "The invoice cannot be finalised",
                _services.Localization,
                "Correct the following information and click Finalize again."));
            return;
        }

        byte[] validatedXml = null;
        // Only customers marked for electronic invoices get the stricter check and the CII XML
        // generation and validation.
        if (_customer?.ElectronicInvoice == true)
        {
            try
            {
                // Use the saved contact and reference details, not values left over in the form.
                var verified = _services.Customers.Find(_customer.Id) ?? _customer;
                _customer = verified;
                _invoice.CustomerId = verified.Id;
                _invoice.Buyer = PartySnapshot.Of(verified);
                _invoice.EarlyPaymentDiscountPercent = verified.EarlyPaymentDiscountPercent;
                _invoice.EarlyPaymentDiscountDays = verified.EarlyPaymentDiscountDays;
                Raise(nameof(Customer));
                Raise(nameof(BuyerSummary));
                var electronicCheck = InvoiceValidator.Validate(
                    _invoice,
                    candidate => _services.Invoices.IsInvoiceNumberFree(candidate, _invoice.Id),
                    requireElectronicDelivery: true);
                if (!electronicCheck.IsValid)
                {
                    _invoice.InvoiceNumber = null;
                    ReportError?.Invoke(FriendlyValidationMessageBuilder.Build(
                        electronicCheck,
                        "The invoice cannot be finalised",
                        _services.Localization,
                        "Correct the following information and click Finalize again."));
                    return;
                }

                // The validated bytes are kept and later passed to GenerateDocuments, so the
                // embedded XML is the exact XML that passed validation.
                validatedXml = InvoiceDocumentGenerator.GenerateXml(_invoice);
                var xml = System.Text.Encoding.UTF8.GetString(validatedXml);
                var cii = new CiiXmlValidator();
                var result = cii.Validate(xml);
                if (!result.IsValid)
                {
                    _invoice.InvoiceNumber = null;
                    ReportError?.Invoke(FriendlyValidationMessageBuilder.Build(result, "The electronic invoice is not valid", _services.Localization));
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception in this block clears the number and stops before confirmation.
                _invoice.InvoiceNumber = null;
                ReportError?.Invoke(_services.Localization.Text("The electronic invoice could not be validated.\n\n" + ex.Message +
                    "\n\nNo invoice has been finalised. Correct the underlying issue and click Finalize again."));
                return;
            }
        }

        // Confirmation comes after all checks, so the user is only asked about an invoice that can
        // be finalised.
        if (Confirm?.Invoke(_services.Localization.Text("Finalise this invoice as " + number + "?\n\nIt will be numbered, archived and can no longer be changed.")) != true)
        {
            _invoice.InvoiceNumber = null;
            return;
        }

        // The archive should exist before the number is consumed. A failed PDF
        // generation must leave the draft open and must not advance the sequence.
        InvoiceDocuments documents;
        try
        {
            documents = GenerateDocuments(validatedXml);
        }
        catch (Exception ex)
        {
            _invoice.InvoiceNumber = null;
            ReportError?.Invoke(_services.Localization.Text("The invoice could not be generated.\n\n" + _services.Localization.ErrorDetails(ex)));
            return;
        }

        // Only this path keeps the number on the invoice.
        CompleteFinalisation(documents, number, saveXRechnung: false);
    }

    private void FinaliseXRechnung()
    {
        // --- Licence & Quota Check ---
        if (!_services.License.HasValidLicense && _services.Invoices.CountFinalisedInCurrentMonth() >= FreeMonthlyInvoiceLimit)
        {
            ReportError?.Invoke(_services.Localization.Text("Your demo quota of 10 invoices for this month has been used up. You can finalise more invoices next month, or contact sales@vendor.example to sign up for a licence and remove the monthly limit."));
            return;
        }

        // Unlike Finalise, this path copies the current company data onto the invoice before
        // validating.
        _company = _services.Company.Get();
        _invoice.Seller = PartySnapshot.Of(_company);
        _invoice.SmallBusinessRule = _company.SmallBusinessRule;
        _invoice.BankName = _company.BankName;
        _invoice.Iban = _company.Iban;
        _invoice.Bic = _company.Bic;
        _invoice.FooterText = _company.FooterText;
        _invoice.LogoPath = _company.LogoPath;

        // Copy current customer master-data to the invoice buyer snapshot.
        if (_customer is not null)
        {
            // The saved customer record replaces the selected one when it can still be found.
            var verified = _services.Customers.Find(_customer.Id) ?? _customer;
            _customer = verified;
            _invoice.CustomerId = verified.Id;
            _invoice.Buyer = PartySnapshot.Of(verified);
            _invoice.EarlyPaymentDiscountPercent = verified.EarlyPaymentDiscountPercent;
            _invoice.EarlyPaymentDiscountDays = verified.EarlyPaymentDiscountDays;
            Raise(nameof(Customer));
            Raise(nameof(BuyerSummary));
        }

        // Recalculate totals and issues with the refreshed data.
        Recalculate();

        // Reserve invoice number and validate
        var number = InvoiceNumbering.Next(_company);
        _invoice.InvoiceNumber = number;

        // XRechnung-specific validation, again with the number-uniqueness check that excludes this
        // invoice.
        var check = XRechnungValidator.Validate(_invoice, candidate => _services.Invoices.IsInvoiceNumberFree(candidate, _invoice.Id));
        if (!check.IsValid)
        {
            _invoice.InvoiceNumber = null;
            ReportError?.Invoke(FriendlyValidationMessageBuilder.Build(
                check,
                "The XRechnung cannot be finalised",
                _services.Localization,
                "Correct the following information and click XRechnung again."));
            return;
        }

        byte[] validatedXml;
        try
        {
            validatedXml = InvoiceDocumentGenerator.GenerateXRechnungXml(_invoice);
            var xml = System.Text.Encoding.UTF8.GetString(validatedXml);
            var result = XRechnungValidator.ValidateGeneratedXml(xml);
            if (!result.IsValid)
            {
                _invoice.InvoiceNumber = null;
                ReportError?.Invoke(FriendlyValidationMessageBuilder.Build(
                    result,
                    "The generated XRechnung is not valid",
                    _services.Localization,
                    "Correct the following information and click XRechnung again."));
                return;
            }
        }
        catch (Exception ex)
        {
            _invoice.InvoiceNumber = null;
            ReportError?.Invoke(_services.Localization.Text("The XRechnung could not be generated.\n\n" + _services.Localization.ErrorDetails(ex) + "\n\nNo invoice has been finalised. Correct the underlying issue and click XRechnung again."));
            return;
        }

        if (Confirm?.Invoke(_services.Localization.Text("Finalise this invoice as " + number + " and create its XRechnung XML?\n\nIt will be numbered, archived and can no longer be changed.")) != true)
        {
            _invoice.InvoiceNumber = null;
            return;
        }

        InvoiceDocuments documents;
        try
        {
            // The PDF is rendered without embedded XML and paired with the separately validated
            // XRechnung XML as the archived documents.
            var pdf = GenerateDocuments(null, false).Pdf;
            documents = new InvoiceDocuments(pdf, validatedXml);
        }
        catch (Exception ex)
        {
            _invoice.InvoiceNumber = null;
            ReportError?.Invoke(_services.Localization.Text("The invoice could not be generated.\n\n" + _services.Localization.ErrorDetails(ex)));
            return;
        }

        CompleteFinalisation(documents, number, saveXRechnung: true);
    }

    /// <summary>
    /// The invoice is persisted with both documents and the grand total, and then tracked stock is
    /// reduced. For example, two lines of product 7 with quantities 2 and 3 give AdjustOnHand(7,
    /// -5).
    /// </summary>
    private void CompleteFinalisation(InvoiceDocuments documents, string number, bool saveXRechnung)
    {
        _services.Invoices.Finalise(_invoice, documents.Pdf, documents.Xml, _totals.GrandTotalAmount);

        foreach (var group in _invoice.Lines.Where(l => l.ProductId is > 0).GroupBy(l => l.ProductId!.Value))
        {
            var product = _services.Products.Find(group.Key);
            if (product?.TrackInventory == true)
            {
                _services.Products.AdjustOnHand(group.Key, -group.Sum(l => l.Quantity));
            }
        }

        // The products and the company are reloaded so stock levels and NextInvoiceNumber reflect
        // the finalisation just stored.
        ReloadProducts();
        RememberChoices();
        _company = _services.Company.Get();
        Status = _services.Localization.Text("Finalised as " + number + ".");
        DeleteCommand.RaiseCanExecuteChanged();
        Raise(nameof(NextInvoiceNumber));

        // The user copy is written last. A cancelled or failed save reports an error but cannot
        // undo the finalisation already stored.
        if (saveXRechnung)
        {
            SaveXRechnungCopy(documents.Xml, number);
        }
        else
        {
            SaveCopy(documents.Pdf, number);
        }
    }

    /// <summary>
    /// Renders the PDF from a descriptor mapped from the invoice, then embeds ZUGFeRD XML when that
    /// is requested and the customer takes electronic invoices.
    /// </summary>
    private InvoiceDocuments GenerateDocuments(byte[] validatedXml = null, bool includeEmbeddedZugferdXml = true)
    {
        var theme = InvoiceThemeFactory.For(_company, _invoice);
        theme.ShowProductDescriptions = _services.Settings.GetBoolean(SettingsRepository.PrintProductDescriptionOnInvoice, true);
        var descriptor = InvoiceDescriptorMapper.ToDescriptor(_invoice);

        // The mapped notes are replaced. Each line contributes the legal note for its effective
        // VAT treatment, and the exemption reason is passed only for exempt treatment. Blank notes
        // are dropped and duplicates removed, so several lines with the same treatment yield one
        // note.
        descriptor.Notes.Clear();
        foreach (var note in _invoice.Lines
                     .Select(line => LegalNotes.Text(
                         VatRules.For(InvoiceCalculator.EffectiveTreatment(line, _invoice.SmallBusinessRule)).LegalNoteKey,
                         _invoice.Language,
                         VatRules.For(InvoiceCalculator.EffectiveTreatment(line, _invoice.SmallBusinessRule)).Treatment ==
                         VatTreatment.Exempt
                             ? line.ExemptionReason
                             : null))
                     .Where(note => !string.IsNullOrWhiteSpace(note))
                     .Distinct())
        {
            descriptor.Notes.Add(new s2industries.ZUGFeRD.Note(note));
        }

        // The user's free-text note is appended after the legal notes, trimmed.
        if (!string.IsNullOrWhiteSpace(_invoice.Notes))
        {
            descriptor.Notes.Add(new s2industries.ZUGFeRD.Note(_invoice.Notes.Trim()));
        }

        descriptor.CreditorBankAccounts.Clear();
        // A bank account is added only when at least one of IBAN, BIC or bank name is set.
        if (!string.IsNullOrWhiteSpace(_invoice.Iban) || !string.IsNullOrWhiteSpace(_invoice.Bic) || !string.IsNullOrWhiteSpace(_invoice.BankName))
        {
            descriptor.CreditorBankAccounts.Add(new s2industries.ZUGFeRD.BankAccount
            {
                IBAN = _invoice.Iban?.Trim(),
                BIC = _invoice.Bic?.Trim(),
                BankName = _invoice.BankName?.Trim()
            });
        }

        var discountTotal = _totals.Lines.Sum(line => Math.Abs(line.DiscountAmount));
        descriptor.AllowanceTotalAmount = discountTotal;

        // Terms are printed only when the percentage, the days and the payable amount are all
        // positive. The discount is rounded to 2 decimals away from zero: 100.25 at 2% gives
        // 2.005, rounded to 2.01, leaving 98.24 payable. The deadline is the invoice date plus the
        // discount days.
        if (_invoice.EarlyPaymentDiscountPercent > 0m && _invoice.EarlyPaymentDiscountDays > 0 && _totals.DuePayableAmount > 0m)
        {
            var discountAmount = Math.Round(_totals.DuePayableAmount * _invoice.EarlyPaymentDiscountPercent / 100m, 2, MidpointRounding.AwayFromZero);
            theme.EarlyPaymentDiscountPercent = _invoice.EarlyPaymentDiscountPercent;
            theme.EarlyPaymentDiscountDeadline = _invoice.InvoiceDate.AddDays(_invoice.EarlyPaymentDiscountDays).ToDateTime(TimeOnly.MinValue);
            theme.EarlyPaymentDiscountAmount = discountAmount;
            theme.EarlyPaymentDiscountPayable = _totals.DuePayableAmount - discountAmount;
        }

        var pdf = UblToZugferd.Pdf.QuestPdfInvoiceRenderer.Render(descriptor, theme);
        // Without embedding, or for a customer not marked for electronic invoices, the result is
        // the plain PDF with an empty XML array.
        if (!includeEmbeddedZugferdXml || _customer?.ElectronicInvoice != true)
        {
            return new InvoiceDocuments(pdf, Array.Empty<byte>());
        }

        // Reuses the already validated XML when one is given; otherwise fresh XML is generated
        // here.
        var xml = validatedXml ?? InvoiceDocumentGenerator.GenerateXml(_invoice);
        var zugferdPdf = PdfInvoiceEmbedder.EmbedXml(pdf, xml, EmbedOptions.Default);
        return new InvoiceDocuments(zugferdPdf, xml);
    }

    private void SaveCopy(byte[] pdf, string number)
    {
        // The suggested file name is the invoice number. A null path means the user cancelled, and
        // the finalisation still stands.
        var path = AskWhereToSave?.Invoke(number + ".pdf");
        if (path is null)
        {
            return;
        }

        try
        {
            File.WriteAllBytes(path, pdf);
            Status = _services.Localization.Text("Finalised as " + number + " and saved.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportError?.Invoke(_services.Localization.Text("The invoice was finalised, but the copy could not be written.") + "\n\n" + _services.Localization.ErrorDetails(ex));
        }
    }

    private void SaveXRechnungCopy(byte[] xml, string number)
    {
        // Same flow as SaveCopy, with a "-XRechnung.xml" suggested name.
        var path = AskWhereToSaveXRechnung?.Invoke(number + "-XRechnung.xml");
        if (path is null)
        {
            return;
        }

        try
        {
            File.WriteAllBytes(path, xml);
            Status = _services.Localization.Text("Finalised as " + number + " and XRechnung XML saved.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportError?.Invoke(_services.Localization.Text("The invoice was finalised, but the XRechnung XML copy could not be written.\n\n" + _services.Localization.ErrorDetails(ex)));
        }
    }

    /// <summary>
    /// These three values seed the next draft in Reset.
    /// </summary>
    private void RememberChoices()
    {
        _services.Settings.RememberCurrency(_invoice.Currency);
        _services.Settings.RememberDueDateRule(_invoice.DueDateRule);
        _services.Settings.Set(SettingsRepository.InvoiceLanguage, _invoice.Language);
    }

    /// <summary>
    /// Notifies every header-bound property. It is needed after _invoice is replaced, because that
    /// bypasses the individual setters.
    /// </summary>
    private void RaiseHeader()
    {
        Raise(nameof(InvoiceDate));
        Raise(nameof(ServiceDateFrom));
        Raise(nameof(ServiceDateTo));
        Raise(nameof(HasPeriod));
        Raise(nameof(SelectedDueDateRule));
        Raise(nameof(DueDate));
        Raise(nameof(Currency));
        Raise(nameof(SelectedLanguage));
        Raise(nameof(BuyerReference));
        Raise(nameof(PurchaseOrderNumber));
        Raise(nameof(Notes));
        Raise(nameof(Customer));
        Raise(nameof(BuyerSummary));
        Raise(nameof(SmallBusinessRule));
        Raise(nameof(NextInvoiceNumber));
    }
}
