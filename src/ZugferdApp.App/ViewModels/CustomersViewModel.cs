/*
 * Drives the customer list and its edit form. Reload fills Customers with up to 50 search matches
 * and keeps the current selection if its Id is still listed, otherwise it selects the first match.
 * Selecting a customer resets create mode, revalidates and refreshes command availability. New
 * creates an unsaved customer with the next number and sets _isNew, which decides whether Save
 * adds or updates and whether the number check excludes the record's own Id. Save normalises and
 * refuses on error-level issues, while Delete checks for invoices and asks Confirm first.
 */
using System.Collections.ObjectModel;
using ZugferdApp.App.Mvvm;
using ZugferdApp.App.Services;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Validation;

namespace ZugferdApp.App.ViewModels;

public sealed class CustomersViewModel : ObservableObject
{
    private readonly AppServices _services;
    private Customer? _selected;
    private string? _status;
    /// <summary>
    /// True only between New and a successful save or another selection.
    /// </summary>
    private bool _isNew;
    private string _searchTerm = string.Empty;

    public CustomersViewModel(AppServices services)
    {
        _services = services;
        NewCommand = new RelayCommand(New);
        SaveCommand = new RelayCommand(Save, () => Selected is not null);
        // Disabled for a record that has not been stored yet.
        DeleteCommand = new RelayCommand(Delete, () => Selected is not null && !_isNew);
        CancelCommand = new RelayCommand(Cancel, () => Selected is not null);
        Reload();
    }

    public RelayCommand NewCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand CancelCommand { get; }

    public ObservableCollection<Customer> Customers { get; } = new();
    public ObservableCollection<ValidationMessage> Issues { get; } = new();

    public IReadOnlyList<string> Countries { get; } = CountryCodes.CommonFirst;
    public IReadOnlyList<string> Currencies { get; } = new[]
    {
        "EUR", "USD", "GBP", "CHF", "DKK", "SEK", "NOK", "PLN", "CZK", "HUF",
        "RON", "BGN", "JPY", "CNY", "CAD", "AUD", "NZD", "SGD", "HKD", "INR"
    };

    /// <summary>Asks the user to confirm a permanent change. True means proceed.</summary>
    public Func<string, bool>? Confirm { get; set; }

    public Customer? Selected
    {
        get => _selected;
        set
        {
            // An unchanged selection does nothing, so create mode survives re-selecting the same
            // object.
            if (!Set(ref _selected, value)) return;
            _isNew = false;
            Status = null;
            Revalidate();
            RaiseCommands();
            Raise(nameof(HasSelection));
        }
    }

    public bool HasSelection => Selected is not null;
    public bool HasIssues => Issues.Count > 0;

    public string SearchTerm
    {
        get => _searchTerm;
        set
        {
            if (!Set(ref _searchTerm, value)) return;
            // Every change to the search term re-queries the service.
            Reload();
        }
    }

    public string? Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    // -------- Commands --------

    /// <summary>Puts the form into "create" mode with a fresh, valid-looking record.</summary>
    private void New()
    {
        Selected = new Customer { CustomerNumber = _services.Customers.NextCustomerNumber() };
        // Must follow the assignment above, because the Selected setter resets _isNew to false.
        _isNew = true;
        RaiseCommands();
    }

    private void Save()
    {
        if (Selected is not { } customer) return;
        Normalise(customer);
        Revalidate();

        // Only Error severity blocks saving; other messages are kept but do not stop it.
        var blocking = Issues.Where(m => m.Severity == ValidationSeverity.Error).Select(m => m.Message).ToList();
        if (blocking.Count > 0)
        {
            Status = _services.Localization.Text("Not saved — " + string.Join(" ", blocking));
            return;
        }

        if (_isNew)
            _services.Customers.Add(customer);
        else
            _services.Customers.Update(customer);

        _isNew = false;
        Reload();
        // Reselects the reloaded instance by Id. If the record is outside the search results, the
        // saved object stays selected.
        Selected = Customers.FirstOrDefault(c => c.Id == customer.Id) ?? customer;
        Status = _services.Localization.Text("Saved.");
    }

    private void Delete()
    {
        if (Selected is not { } customer) return;
        // Checked before Confirm, so the user is never asked about a deletion that cannot happen.
        if (_services.Customers.HasInvoices(customer.Id))
        {
            Status = _services.Localization.Text("Cannot delete this customer because one or more invoices are associated with it.");
            return;
        }
        // A missing Confirm delegate or a false answer both abort.
        if (Confirm?.Invoke(_services.Localization.Text("Delete customer \"" + customer.CompanyName + "\"?")) != true) return;

        try
        {
            _services.Customers.Delete(customer.Id);
        }
        catch (InvalidOperationException ex)
        {
            // Service refusals surface as localized status text instead of an exception.
            Status = _services.Localization.Text(ex.Message);
            return;
        }
        // Cleared before Reload so Reload picks the first match instead of the deleted record.
        Selected = null;
        Reload();
        Status = _services.Localization.Text("Deleted.");
    }

    /// <summary>Throws away unsaved edits by reloading the selected record from storage.</summary>
    private void Cancel()
    {
        var id = Selected?.Id;
        // Clearing first makes Reload fetch fresh objects, which replace the edited instance.
        Selected = null;
        Reload();
        // With no Id, or an Id of zero or less, Reload's choice of the first match stays selected.
        if (id is > 0) Selected = Customers.FirstOrDefault(c => c.Id == id);
    }

    // -------- Plumbing --------

    private void Reload()
    {
        Customers.Clear();
        foreach (var c in _services.Customers.Search(SearchTerm, 50))
            Customers.Add(c);

        // Kept when its Id is still listed; otherwise the first match is chosen, or null when the
        // list is empty.
        if (Selected is null || Customers.All(c => c.Id != Selected.Id))
            Selected = Customers.FirstOrDefault();
    }

    private void Revalidate()
    {
        Issues.Clear();
        if (Selected is { } customer)
        {
            // When editing, the uniqueness check excludes the customer's own Id so an unchanged
            // number is not a duplicate; new records pass null.
            foreach (var m in CustomerValidator.Validate(customer,
                         number => _services.Customers.IsCustomerNumberFree(number, _isNew ? null : customer.Id)).Messages)
                Issues.Add(m);
        }
        Raise(nameof(HasIssues));
    }

    /// <summary>Trims text and normalises the identifiers people type inconsistently.</summary>
    private static void Normalise(Customer customer)
    {
        customer.CustomerNumber = customer.CustomerNumber.Trim();
        customer.CompanyName = customer.CompanyName.Trim();
        customer.Street = customer.Street.Trim();
        customer.HouseNumber = customer.HouseNumber.Trim();
        customer.PostalCode = customer.PostalCode.Trim();
        customer.City = customer.City.Trim();
        customer.Country = customer.Country.Trim().ToUpperInvariant();
        customer.DefaultCurrency = customer.DefaultCurrency.Trim().ToUpperInvariant();
        customer.ContactPerson = Blank(customer.ContactPerson);
        customer.Email = Blank(customer.Email);
        customer.Phone = Blank(customer.Phone);
        // Spaces are stripped and letters upper-cased before the blank check.
        customer.VatNumber = Blank(customer.VatNumber?.Replace(" ", string.Empty).ToUpperInvariant());
    }

    /// <summary>
    /// Availability depends on Selected and _isNew, so it is refreshed whenever either changes.
    /// </summary>
    private void RaiseCommands()
    {
        SaveCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
