/*
 * Backs the company settings form by editing, in place, the Company object fetched from the
 * company service at construction. Each property setter writes straight into that object, raises
 * change notifications for the values derived from it and clears Status; most setters also re-run
 * validation into Issues. VAT choices come from the VAT service plus a trailing custom entry. The
 * selected choice is matched back from the stored treatment and percent, both at start-up and
 * after every language change. Save normalises the text fields, hands the object to the company
 * service and revalidates, while file picking and error display come from delegates the view sets.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using ZugferdApp.App.Mvvm;
using ZugferdApp.App.Services;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Numbering;
using ZugferdApp.Core.Validation;
using ZugferdApp.Core.Vat;

namespace ZugferdApp.App.ViewModels;

public sealed class CompanySetupViewModel : ObservableObject
{
    private readonly AppServices _services;
    private string? _status;
    private VatRateChoice _selectedVatRateChoice;

    public Company Company { get; }

    public CompanySetupViewModel(AppServices services)
    {
        _services = services;
        // Lets layout and VAT labels follow the UI language; OnLanguageChanged rebuilds them.
        _services.Localization.LanguageChanged += OnLanguageChanged;
        Company = services.Company.Get();
        // Must run before FindStoredVatChoice, which searches VatRateChoices and falls back to
        // First on the custom entry; on the initial empty array that First would throw.
        RebuildVatRateChoices();
        _selectedVatRateChoice = FindStoredVatChoice();
        SaveCommand = new RelayCommand(Save);
        PickLogoCommand = new RelayCommand(PickLogo);
        // Enabled only while a logo path is set; AfterLogoChange asks the view to re-query this
        // after picking or clearing.
        ClearLogoCommand = new RelayCommand(ClearLogo, () => !string.IsNullOrEmpty(Company.LogoPath));
        // Fills Issues up front so missing details show before the first edit.
        Revalidate();
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand PickLogoCommand { get; }
    public RelayCommand ClearLogoCommand { get; }

    /// <summary>
    /// Reassigned in OnLanguageChanged from All, which builds fresh records on every read, so the
    /// view gets new items and re-reads their labels.
    /// </summary>
    private IReadOnlyList<InvoiceLayoutOption> _invoiceLayouts = InvoiceLayoutOption.All;

    public IReadOnlyList<InvoiceLayoutOption> InvoiceLayouts => _invoiceLayouts;

    public InvoiceLayoutOption SelectedInvoiceLayout
    {
        // Maps the stored flag to an option: true finds "Template", false finds "Plain";
        // FirstOrDefault gives null only if no option has that value.
        get => InvoiceLayouts.FirstOrDefault(option =>
            option.Value == (Company.InvoiceTemplateEnabled ? "Template" : "Plain"));
        set
        {
            if (value is null) return;
            // Compared case-insensitively; any value other than "Template" means the plain layout.
            var enabled = string.Equals(value.Value, "Template", StringComparison.OrdinalIgnoreCase);
            // Skipping an unchanged value avoids a redundant notification and keeps an existing
            // status message.
            if (Company.InvoiceTemplateEnabled == enabled) return;
            Company.InvoiceTemplateEnabled = enabled;
            Raise();
            // Drops a stale "Saved." message, since the record now differs from what was stored.
            Status = null;
        }
    }
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        _invoiceLayouts = InvoiceLayoutOption.All;
        RebuildVatRateChoices();
        // Written to the field, not the property, because the rebuilt list holds new instances and
        // the setter would rewrite Company's VAT defaults.
        _selectedVatRateChoice = FindStoredVatChoice();
        Raise(nameof(InvoiceLayouts));
        Raise(nameof(SelectedInvoiceLayout));
        Raise(nameof(VatRateChoices));
        Raise(nameof(SelectedVatRateChoice));
        Raise(nameof(IsCustomVatRate));
        Raise(nameof(VatRateSummary));
    }


    /// <summary>Countries shown first in the combo boxes; everything is still available.</summary>
    public IReadOnlyList<string> Countries { get; } = CountryCodes.CommonFirst;

    /// <summary>
    /// Empty until RebuildVatRateChoices runs in the constructor.
    /// </summary>
    public IReadOnlyList<VatRateChoice> VatRateChoices { get; private set; } = Array.Empty<VatRateChoice>();

    public VatRateChoice SelectedVatRateChoice
    {
        get => _selectedVatRateChoice;
        set
        {
            // Set returns false for an unchanged value, which leaves Company and Status untouched.
            if (value is null || !Set(ref _selectedVatRateChoice, value)) return;
            // Preset choices carry both a treatment and a rate; the custom entry has neither and
            // takes the else branch.
            if (!value.IsCustom && value.Treatment is { } treatment && value.Rate is { } rate)
            {
                Company.DefaultVatTreatment = treatment;
                Company.DefaultVatPercent = rate;
                // The configured standard rate follows the researched standard-rate treatment;
                // special rates do not overwrite it.
                if (treatment == VatTreatment.StandardRate)
                    Company.StandardVatRate = rate;
            }
            else
            {
                // Choosing the custom entry falls back to standard treatment at StandardVatRate,
                // the value CustomVatRate then edits. For example, a preset at 7 sets
                // DefaultVatPercent to 7 but leaves StandardVatRate at, say, 19, which custom then
                // restores.
                Company.DefaultVatTreatment = VatTreatment.StandardRate;
                Company.DefaultVatPercent = Company.StandardVatRate;
            }
            Raise(nameof(IsCustomVatRate));
            Raise(nameof(CustomVatRate));
            Raise(nameof(VatRateSummary));
            Status = null;
            Revalidate();
        }
    }

    public bool IsCustomVatRate => SelectedVatRateChoice.IsCustom;

    public decimal CustomVatRate
    {
        get => Company.StandardVatRate;
        set
        {
            // Returns early only when both fields already hold the value; otherwise both are
            // written, so typing 19 also resets a diverged DefaultVatPercent.
            if (Company.StandardVatRate == value && Company.DefaultVatPercent == value) return;
            Company.StandardVatRate = value;
            // A custom rate always counts as the standard treatment.
            Company.DefaultVatTreatment = VatTreatment.StandardRate;
            Company.DefaultVatPercent = value;
            Raise();
            Raise(nameof(VatRateSummary));
            Status = null;
            Revalidate();
        }
    }

    /// <summary>
    /// The custom case shows the percent with at most two decimals: 19.50 gives "19.5%" and 7 gives
    /// "7%".
    /// </summary>
    public string VatRateSummary => SelectedVatRateChoice.IsCustom
        ? $"{Company.DefaultVatPercent:0.##}%"
        : SelectedVatRateChoice.Label;

    public ObservableCollection<ValidationMessage> Issues { get; } = new();
    /// <summary>
    /// Raised by Revalidate after Issues is refilled.
    /// </summary>
    public bool HasIssues => Issues.Count > 0;

    /// <summary>Invoice numbering, editable here so the user sees the preview immediately.</summary>
    public string InvoiceNumberPrefix
    {
        get => Company.InvoiceNumberPrefix;
        // Null from the view is stored as an empty prefix.
        set => SetNumbering(value ?? string.Empty, v => Company.InvoiceNumberPrefix = v);
    }

    public long NextInvoiceNumber
    {
        get => Company.NextInvoiceNumber;
        set => SetNumbering(value, v => Company.NextInvoiceNumber = v);
    }

    public int NumberPadding
    {
        get => Company.NumberPadding;
        set => SetNumbering(value, v => Company.NumberPadding = v);
    }

    /// <summary>
    /// Computed on each read, so every change that affects numbering must raise it explicitly.
    /// </summary>
    public string NumberPreview => InvoiceNumbering.Next(Company);

    /// <summary>
    /// CallerMemberName supplies the calling property's name, e.g. "NextInvoiceNumber", so that
    /// property is notified along with the preview. These setters do not revalidate.
    /// </summary>
    private void SetNumbering<T>(T value, Action<T> assign, [CallerMemberName] string? property = null)
    {
        assign(value);
        Raise(property);
        Raise(nameof(NumberPreview));
        Status = null;
    }

    public string? Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    // -------- View-supplied services --------

    /// <summary>Asked for a file to use as the logo. Returns null when the user cancels.</summary>
    public Func<string, string?>? BrowseForFile { get; set; }

    /// <summary>Reports a fault without the ViewModel referencing a WPF dialog type.</summary>
    public Action<string>? ReportError { get; set; }

    // -------- Actions --------

    private void Save()
    {
        // Normalising first means the stored record and the following validation both see trimmed
        // values. Issues never block saving; they only change the status text.
        Normalise();
        _services.Company.Save(Company);
        Revalidate();
        Status = HasIssues ? "Saved. Some details are still missing." : "Saved.";
    }

    private void Normalise()
    {
        Company.Name = Company.Name.Trim();
        Company.Street = Company.Street.Trim();
        Company.HouseNumber = Company.HouseNumber.Trim();
        Company.PostalCode = Company.PostalCode.Trim();
        Company.City = Company.City.Trim();
        // Trimmed and upper-cased, so " de " becomes "DE".
        Company.Country = Company.Country.Trim().ToUpperInvariant();
        Company.VatNumber = Blank(Company.VatNumber);
        Company.TaxNumber = Blank(Company.TaxNumber);
        Company.Email = Blank(Company.Email);
        Company.Phone = Blank(Company.Phone);
        Company.Website = Blank(Company.Website);
        Company.BankName = Blank(Company.BankName);
        // Spaces are removed and letters upper-cased, so "de12 3456" becomes "DE123456". A value
        // that is blank after this becomes null.
        Company.Iban = Blank(Company.Iban?.Replace(" ", string.Empty).ToUpperInvariant());
        Company.Bic = Blank(Company.Bic);
        Company.FooterText = Blank(Company.FooterText);
        // The logo path is already set by PickLogo / ClearLogo.
        RaiseAll();
    }

    private void PickLogo()
    {
        // An unset BrowseForFile is treated like a cancelled dialog.
        var picked = BrowseForFile?.Invoke(LogoStore.FileFilter);
        if (picked is null) return;   // the dialog was cancelled

        try
        {
            // Import returns the path that is stored, which is not necessarily the picked file's
            // path.
            Company.LogoPath = _services.Logos.Import(picked);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException)
        {
            // Only these three exception types are caught; others propagate. The message is
            // localized and followed by the error details.
            ReportError?.Invoke(_services.Localization.Text("The logo could not be used.") + "\n\n" + _services.Localization.ErrorDetails(ex));
            return;
        }
        // Runs only after a successful import.
        AfterLogoChange();
    }

    private void ClearLogo()
    {
        Company.LogoPath = null;
        AfterLogoChange();
    }

    private void AfterLogoChange()
    {
        // Notifying Company makes the view re-read nested bindings such as the logo.
        Raise(nameof(Company));
        ClearLogoCommand.RaiseCanExecuteChanged();
        Status = null;
        Revalidate();
    }

    private void Revalidate()
    {
        // Cleared and refilled rather than merged, so messages that are resolved disappear.
        Issues.Clear();
        foreach (var m in CompanyValidator.Validate(Company).Messages) Issues.Add(m);
        Raise(nameof(HasIssues));
        // Also refreshes the preview, because setters that revalidate do not raise it themselves.
        Raise(nameof(NumberPreview));
    }

    private void RaiseAll()
    {
        Raise(nameof(Company));
        Raise(nameof(NumberPreview));
        Raise(nameof(SelectedVatRateChoice));
        Raise(nameof(IsCustomVatRate));
        Raise(nameof(CustomVatRate));
        Raise(nameof(VatRateSummary));
    }

    private void RebuildVatRateChoices()
    {
        // Each option from the VAT service becomes a preset choice. The custom entry is appended
        // last with a null treatment and rate, and its label is German when the UI is German.
        var choices = _services.Vat.GetOptions(Company)
            .Select(option => new VatRateChoice(option.Treatment, option.Percent, option.Label))
            .ToList();
        choices.Add(new VatRateChoice(null, null,
            _services.Localization.IsGerman ? "Benutzerdefinierter Satz…" : "Custom rate…"));
        VatRateChoices = choices;
    }

    private VatRateChoice FindStoredVatChoice()
    {
        // Matches on treatment, and compares the rate with the stored percent as the treatment's
        // rules make it effective. If nothing matches, the custom entry is selected; it always
        // exists because RebuildVatRateChoices appends it.
        return VatRateChoices.FirstOrDefault(choice =>
                !choice.IsCustom
                && choice.Treatment == Company.DefaultVatTreatment
                && choice.Rate == VatRules.For(Company.DefaultVatTreatment)
                    .EffectivePercent(Company.DefaultVatPercent))
            ?? VatRateChoices.First(choice => choice.IsCustom);
    }

    /// <summary>
    /// Whitespace-only text becomes null and anything else is trimmed: "  " gives null, " x " gives
    /// "x".
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
