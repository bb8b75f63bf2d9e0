/*
 * Wraps one InvoiceLine model for data binding. Most editable properties write straight into the
 * model through Edit, which raises a notification and then calls the owner's changed callback.
 * Line totals are not computed here: they arrive through ApplyTotals. Picking a product copies its
 * fields into the model, re-raises the bound properties, then calls both callbacks. Unit and VAT
 * selections are derived from the model on each read, so RefreshLocalization only swaps the option
 * lists and re-raises them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZugferdApp.App.Mvvm;
using ZugferdApp.App.Services;
using ZugferdApp.Core.Domain;
using ZugferdApp.Core.Calculation;
using ZugferdApp.Core.Vat;

namespace ZugferdApp.App.ViewModels;

public sealed class InvoiceLineViewModel : ObservableObject
{
    /// <summary>
    /// Called after every Edit and once per FillFrom, with no null check.
    /// </summary>
    private readonly Action _changed;
    private readonly VatService _vatService;
    private readonly Action? _productChanged;
    private Product? _selectedProduct;
    private decimal _grossLineAmount;
    private decimal _discountAmount;
    private decimal _netAmount;
    public InvoiceLineViewModel(InvoiceLine model, IReadOnlyList<VatTreatmentOption> vatOptions,
        Action changed, IEnumerable<Product> products, VatService vatService, Action? productChanged = null)
    {
        Model = model;
        VatOptions = vatOptions;
        Units = LocalizedChoices.Units();
        TypeOptions = LocalizedChoices.Types();
        Products = products;
        _changed = changed;
        // Required because SelectedVat both reads and writes through this service.
        _vatService = vatService ?? throw new ArgumentNullException(nameof(vatService));
        _productChanged = productChanged;
    }

    public IEnumerable<Product> Products { get; }
    public Product? SelectedProduct
    {
        get => _selectedProduct;
        // FillFrom runs only when Set reports a change and the new product is non-null, so
        // clearing the selection leaves the line's fields untouched.
        set { if (Set(ref _selectedProduct, value) && value is not null) FillFrom(value); }
    }

    public InvoiceLine Model { get; }
    public IReadOnlyList<VatTreatmentOption> VatOptions { get; private set; }
    public IReadOnlyList<UnitOption> Units { get; private set; }
    /// <summary>
    /// Unlike the other model-backed setters, this skips Edit, so renumbering never calls the
    /// changed callback.
    /// </summary>
    public int Position
    {
        get => Model.Position;
        set
        {
            Model.Position = value;
            Raise(nameof(Position));
        }
    }
    /// <summary>
    /// A null name is stored as an empty string.
    /// </summary>
    public string Name { get => Model.Name; set => Edit(() => Model.Name = value ?? string.Empty); }
    public string? Description { get => Model.Description; set => Edit(() => Model.Description = value); }
    public decimal Quantity { get => Model.Quantity; set => Edit(() => Model.Quantity = value); }
    public decimal UnitPrice { get => Model.UnitPrice; set => Edit(() => Model.UnitPrice = value); }
    public IReadOnlyList<string> TypeOptions { get; private set; }
    public string LineType
    {
        // The model holds the canonical type; the binding sees the localized label, and the setter
        // converts it back.
        get => LocalizedChoices.LocalizeType(Model.LineType);
        set => Edit(() => Model.LineType = LocalizedChoices.CanonicalizeType(value));
    }
    public decimal DiscountPercent { get => Model.DiscountPercent; set => Edit(() => Model.DiscountPercent = value); }
    public string? ExemptionReason { get => Model.ExemptionReason; set => Edit(() => Model.ExemptionReason = value); }
    public UnitOption SelectedUnit
    {
        get
        {
            // A non-blank custom name wins over UnitCode. Otherwise the first standard unit whose
            // code matches, ignoring case, is returned, or null if none does.
            if (!string.IsNullOrWhiteSpace(Model.CustomUnitName)) return UnitCodes.CustomOption;
            return Units.FirstOrDefault(u => !u.IsCustom && string.Equals(u.Code, Model.UnitCode, StringComparison.OrdinalIgnoreCase));
        }
        set
        {
            if (value is null) return;
            // Choosing the custom option forces code C62 and keeps any existing name, defaulting
            // to "Custom unit". Choosing a standard unit clears the name so the getter stops
            // reporting custom.
            Edit(() => { if (value.IsCustom) { Model.UnitCode = "C62"; Model.CustomUnitName ??= "Custom unit"; } else { Model.UnitCode = value.Code; Model.CustomUnitName = null; } });
            // Both depend on model fields changed above, so they are raised by hand.
            Raise(nameof(IsCustomUnit)); Raise(nameof(CustomUnitName));
        }
    }
    public bool IsCustomUnit => !string.IsNullOrWhiteSpace(Model.CustomUnitName) || SelectedUnit?.IsCustom == true;
    /// <summary>
    /// Any assignment, even null, resets UnitCode to C62, and SelectedUnit is re-raised because its
    /// getter reads CustomUnitName.
    /// </summary>
    public string? CustomUnitName { get => Model.CustomUnitName; set { Edit(() => { Model.CustomUnitName = value; Model.UnitCode = "C62"; }); Raise(nameof(IsCustomUnit)); Raise(nameof(SelectedUnit)); Raise(nameof(IsCustomUnit)); Raise(nameof(CustomUnitName)); } }
    public VatTreatmentOption? SelectedVat
    {
        // No selection is stored; the matching option is looked up from the model each time.
        get => _vatService.FindOption(Model, VatOptions);
        // Applying an option can change the VAT treatment and the exemption reason, so the
        // properties derived from them are re-raised.
        set { if (value is null) return; Edit(() => _vatService.ApplyOption(Model, value)); Raise(nameof(ExemptionReason)); Raise(nameof(NeedsExemptionReason)); }
    }
    public bool NeedsExemptionReason => VatRules.For(Model.VatTreatment).RequiresExemptionReasonText;
    public decimal GrossLineAmount { get => _grossLineAmount; private set => Set(ref _grossLineAmount, value); }
    public decimal DiscountAmount { get => _discountAmount; private set => Set(ref _discountAmount, value); }
    public decimal NetAmount { get => _netAmount; private set => Set(ref _netAmount, value); }
    public bool HasDiscount => DiscountAmount != 0m;
    public void ApplyTotals(LineTotal totals)
    {
        GrossLineAmount = totals.GrossLineAmount;
        DiscountAmount = totals.DiscountAmount;
        NetAmount = totals.NetAmount;
        // HasDiscount is computed from DiscountAmount, so it needs its own notification.
        Raise(nameof(HasDiscount));
    }
    public void FillFrom(Product product)
    {
        Model.ProductId = product.Id; Model.ProductCode = product.ProductCode; Model.Name = product.Name;
        Model.Description = product.Description;
        Model.UnitCode = product.UnitCode; Model.CustomUnitName = product.CustomUnitName; Model.UnitPrice = product.DefaultUnitPrice;
        // A blank product type falls back to "Item" before canonicalizing.
        Model.LineType = LocalizedChoices.CanonicalizeType(string.IsNullOrWhiteSpace(product.ProductType) ? "Item" : product.ProductType);
        // Fields were written directly rather than through Edit, so the changed callback fires
        // once for the whole fill.
        RaiseAll();
        _changed();
        _productChanged?.Invoke();
    }

    public void RefreshLocalization(IReadOnlyList<VatTreatmentOption> vatOptions)
    {
        VatOptions = vatOptions;
        Units = LocalizedChoices.Units();
        TypeOptions = LocalizedChoices.Types();
        Raise(nameof(VatOptions)); Raise(nameof(Units)); Raise(nameof(TypeOptions));
        Raise(nameof(SelectedUnit)); Raise(nameof(SelectedVat)); Raise(nameof(LineType));
    }
    /// <summary>
    /// "Edit" is a fixed event name rather than the name of any property.
    /// </summary>
    private void Edit(Action assign) { assign(); Raise("Edit"); _changed(); }
    private void RaiseAll() { Raise(nameof(Name)); Raise(nameof(Description)); Raise(nameof(Quantity)); Raise(nameof(UnitPrice)); Raise(nameof(LineType)); Raise(nameof(DiscountPercent)); Raise(nameof(SelectedUnit)); Raise(nameof(SelectedVat)); Raise(nameof(ExemptionReason)); Raise(nameof(NeedsExemptionReason)); }
}
