/*
 * Drives a product editor: a search-filtered list of up to 50 products from the product service,
 * one selected product edited in place, and commands to create, save, delete or cancel. Changing
 * the selection clears the status, revalidates and re-raises every dependent property and command
 * state. Save normalises the fields, stops on validation errors, then adds or updates and reloads.
 * The unit and type pickers convert between translated labels and stored canonical values, and
 * their lists are rebuilt when the interface language changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZugferdApp.App.Mvvm;
using ZugferdApp.App.Services;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Validation;

namespace ZugferdApp.App.ViewModels;

public sealed class ProductsViewModel : ObservableObject
{
    private readonly AppServices _services;
    private Product? _selected;
    private string? _status;
    /// <summary>
    /// True only from New until a save or another selection; it decides between Add and Update and
    /// keeps Delete disabled.
    /// </summary>
    private bool _isNew;
    private string _searchTerm = string.Empty;

    public ObservableCollection<Product> Products { get; } = new();
    public ObservableCollection<ValidationMessage> Issues { get; } = new();

    public ProductsViewModel(AppServices services)
    {
        _services = services;
        NewCommand = new RelayCommand(New);
        SaveCommand = new RelayCommand(Save, () => Selected is not null);
        DeleteCommand = new RelayCommand(Delete, () => Selected is not null && !_isNew);
        CancelCommand = new RelayCommand(Cancel, () => Selected is not null);

        _services.Localization.LanguageChanged += OnLanguageChanged;
        Units = LocalizedChoices.Units();
        ProductTypes = LocalizedChoices.Types();

        Reload();
    }

    public IReadOnlyList<UnitOption> Units { get; private set; }

    public IReadOnlyList<string> ProductTypes { get; private set; }

    public RelayCommand NewCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Asks the user to confirm a deletion; supplied by the view. Cancels when unset.</summary>
    public Func<string, bool>? Confirm { get; set; }

    public Product? Selected
    {
        get => _selected;
        set
        {
            if (!Set(ref _selected, value))
            {
                return;
            }

            // Any selection change leaves new-product mode, which is why New sets the flag only
            // after assigning.
            _isNew = false;
            Status = null;
            Revalidate();
            RaiseCommands();
            Raise(nameof(HasSelection));
            Raise(nameof(SelectedUnit));
            Raise(nameof(IsCustomUnit));
            Raise(nameof(CustomUnitName));
            Raise(nameof(SelectedProductType));
        }
    }

    public bool HasSelection => Selected is not null;
    public bool HasIssues => Issues.Count > 0;

    public string SelectedProductType
    {
        // Shows the stored canonical type in the current language, or an empty string when nothing
        // is selected.
        get => LocalizedChoices.LocalizeType(Selected?.ProductType);
        set
        {
            if (Selected is null)
            {
                return;
            }

            // The chosen label is turned back into its canonical name before it is stored.
            Selected.ProductType = LocalizedChoices.CanonicalizeType(value);
            Raise(nameof(SelectedProductType));
            Status = null;
        }
    }

    /// <summary>
    /// The unit displayed when editing. Picking the custom option keeps the unit's name in
    /// <see cref="CustomUnitName"/> and stores the generic C62 code.
    /// </summary>
    public UnitOption? SelectedUnit
    {
        get
        {
            if (Selected is null)
            {
                return null;
            }

            // A non-blank custom name takes precedence over whatever code is stored.
            if (!string.IsNullOrWhiteSpace(Selected.CustomUnitName))
            {
                return UnitCodes.CustomOption;
            }

            // Otherwise this is the regular option whose code matches, ignoring case, or null when
            // the code is not in the list.
            return Units.FirstOrDefault(u =>
                !u.IsCustom && string.Equals(u.Code, Selected.UnitCode, StringComparison.OrdinalIgnoreCase));
        }
        set
        {
            if (Selected is null || value is null)
            {
                return;
            }

            if (value.IsCustom)
            {
                Selected.UnitCode = "C62";
                // An existing custom name is kept; only a missing one gets the default text.
                Selected.CustomUnitName ??= "Custom unit";
            }
            else
            {
                Selected.UnitCode = value.Code;
                // Leaving a custom unit clears its name, so IsCustomUnit turns false again.
                Selected.CustomUnitName = null;
            }

            Raise(nameof(SelectedUnit));
            Raise(nameof(IsCustomUnit));
            Raise(nameof(CustomUnitName));
            Status = null;
        }
    }

    public bool IsCustomUnit => !string.IsNullOrWhiteSpace(Selected?.CustomUnitName)
        || (SelectedUnit?.IsCustom ?? false);

    public string? CustomUnitName
    {
        get => Selected?.CustomUnitName;
        set
        {
            if (Selected is null)
            {
                return;
            }

            Selected.CustomUnitName = value;
            // Typing a custom name always forces the generic code, the same as Normalise does on
            // save.
            Selected.UnitCode = "C62";
            Raise(nameof(CustomUnitName));
            Raise(nameof(IsCustomUnit));
            Status = null;
        }
    }

    public string SearchTerm
    {
        get => _searchTerm;
        set
        {
            if (!Set(ref _searchTerm, value))
            {
                return;
            }
            // Every change of the search text queries again, which can move the selection to the
            // first hit.
            Reload();
        }
    }

    public string? Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    private void New()
    {
        // Defaults match the floors in Normalise: unit C62, type Item, a lead time of one day.
        Selected = new Product { UnitCode = "C62", ProductType = "Item", LeadTimeDays = 1 };
        _isNew = true;
        RaiseCommands();
    }

    private void Save()
    {
        var product = Selected;
        if (product is null)
        {
            return;
        }

        Normalise(product);
        Revalidate();
        // Only Error severity blocks saving; other messages stay listed and the product is still
        // saved.
        if (Issues.Any(m => m.Severity == ValidationSeverity.Error))
        {
            Status = _services.Localization.Text("Not saved — fix the problems listed below.");
            return;
        }

        if (_isNew)
        {
            _services.Products.Add(product);
        }
        else
        {
            _services.Products.Update(product);
        }

        _isNew = false;
        Reload();
        // Reselects the reloaded instance when it is among the 50 results for the search, and
        // otherwise keeps the edited object.
        Selected = Products.FirstOrDefault(p => p.Id == product.Id) ?? product;
        // Status is set last because the selection changes above clear it.
        Status = _services.Localization.Text("Saved.");
    }

    private void Delete()
    {
        if (Selected is null)
        {
            return;
        }

        // When Confirm is unset the result is null, which fails the != true test, so nothing is
        // deleted.
        if (Confirm?.Invoke(_services.Localization.Text(
            "Delete product \"" + Selected.Name + "\"?\n\nInvoices already issued keep their own copy of the description and price, so they are unaffected.")) != true)
        {
            return;
        }

        _services.Products.Delete(Selected.Id);
        Selected = null;
        Reload();
        Status = _services.Localization.Text("Deleted.");
    }

    /// <summary>
    /// Undo unsaved changes. For an existing product the database copy is put back; for a new,
    /// unsaved one there is nothing to restore, so the selection simply clears.
    /// </summary>
    private void Cancel()
    {
        var id = Selected?.Id;
        // With the selection cleared, Reload selects its first row; for an existing product, the
        // freshly loaded copy with the same id then replaces that choice.
        Selected = null;

        Reload();
        // False for a null id and for an unsaved id of 0, so a new product ends on the first row.
        if (id is > 0)
        {
            Selected = Products.FirstOrDefault(p => p.Id == id);
        }
    }

    public void Reload()
    {
        Products.Clear();
        // At most 50 matches for the current search term are loaded.
        foreach (var product in _services.Products.Search(SearchTerm, 50))
        {
            Products.Add(product);
        }

        // Keep a selection only if it still exists, otherwise pick the first row.
        if (Selected is null || !Products.Any(product => product.Id == Selected.Id))
        {
            Selected = Products.FirstOrDefault();
        }
    }

    private void Revalidate()
    {
        Issues.Clear();
        if (Selected is not null)
        {
            foreach (var message in ProductValidator.Validate(Selected).Messages)
            {
                Issues.Add(message);
            }
        }
        // HasIssues is computed from Issues, so it must be raised after each rebuild.
        Raise(nameof(HasIssues));
    }

    private static void Normalise(Product product)
    {
        product.ProductCode = product.ProductCode.Trim();
        product.Name = product.Name.Trim();
        // A custom unit is stored under the generic C62 code.
        product.UnitCode = string.IsNullOrWhiteSpace(product.CustomUnitName)
            ? product.UnitCode.Trim().ToUpperInvariant()
            : "C62";
        // Blank optional texts are stored as null rather than as empty strings.
        product.CustomUnitName = string.IsNullOrWhiteSpace(product.CustomUnitName) ? null : product.CustomUnitName.Trim();
        product.Description = string.IsNullOrWhiteSpace(product.Description) ? null : product.Description.Trim();
        product.ProductType = string.IsNullOrWhiteSpace(product.ProductType) ? "Item" : product.ProductType.Trim();
        // Lead time is floored at one day, so 0 or -3 becomes 1.
        product.LeadTimeDays = Math.Max(1, product.LeadTimeDays);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The lists are rebuilt because each label is translated when its option is created;
        // re-raising the selections lets the pickers match the new instances.
        Units = LocalizedChoices.Units();
        ProductTypes = LocalizedChoices.Types();
        Raise(nameof(Units));
        Raise(nameof(ProductTypes));
        Raise(nameof(SelectedUnit));
        Raise(nameof(SelectedProductType));
    }

    private void RaiseCommands()
    {
        // Can-execute states depend on Selected and _isNew, so this must run after either one
        // changes.
        SaveCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
    }
}
