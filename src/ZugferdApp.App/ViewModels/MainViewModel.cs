using System;
using System.Collections.Generic;
using ZugferdApp.App.Mvvm;
using ZugferdApp.App.Services;
using ZugferdApp.Core.Validation;

namespace ZugferdApp.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly AppServices _services;
    private SectionViewModel _current;

    public MainViewModel(AppServices services)
    {
        _services = services;
        Sections =
        [
            new SectionViewModel("Invoice", services.Localization, () => new InvoiceViewModel(services)),
            new SectionViewModel("Quotations", services.Localization, BuildQuotations),
            new SectionViewModel("Customers", services.Localization, () => new CustomersViewModel(services)),
            new SectionViewModel("Products", services.Localization, () => new ProductsViewModel(services)),
            new SectionViewModel("Archive", services.Localization, BuildArchive),
            new SectionViewModel("Company", services.Localization, () => new CompanySetupViewModel(services)),
            new SectionViewModel("Settings", services.Localization, () => new SettingsViewModel(services))
        ];

        // Choose the entry screen deliberately. If Company Setup is invalid, show it; otherwise
        // open Invoice rather than relying on the ordering of Sections.
        var company = CompanyValidator.Validate(services.Company.Get());
        // Sections[0] must stay Invoice and Sections[^2] must stay Company, because this line and
        // the callbacks below pick sections by position.
        Current = company.IsValid ? Sections[0] : Sections[^2];
    }

    public IReadOnlyList<SectionViewModel> Sections { get; }

    /// <summary>
    /// Reading Content builds the Invoice section if it has not been opened yet.
    /// </summary>
    private object BuildQuotations() => new QuotationsViewModel(_services)
    {
        InvoiceCreated = invoice =>
        {
            // Load the invoice and move to the Invoice screen.
            var section = Sections[0];
            ((InvoiceViewModel)section.Content).Load(invoice);
            // Loading happens before switching. The Current setter then calls RefreshSettings on
            // the invoice that has just been loaded.
            Current = section;
        }
    };

    private object BuildArchive() => new ArchiveViewModel(_services)
    {
        OpenDraft = draft =>
        {
            var section = Sections[0];
            ((InvoiceViewModel)section.Content).Load(draft);
            Current = section;
        },
        CopyInvoice = source => ((InvoiceViewModel)Sections[0].Content).LoadCopy(source)
    };

    /// <summary>
    /// Re-read data that other sections change behind this one's back.
    /// Without this, an invoice issued on the Invoice page could not be found by
    /// pressing Duplicate on it in Archive until the application was restarted.
    /// </summary>
    private void Refresh(SectionViewModel section)
    {
        // An unbuilt section reads fresh data when it is first built. Skipping it here also avoids
        // building every section on navigation.
        if (!section.IsBuilt)
        {
            return;
        }

        switch (section.Content)
        {
            case ArchiveViewModel archive:
                archive.Reload();
                break;

            case ProductsViewModel products:
                products.Reload();
                break;

            case QuotationsViewModel quotations:
                quotations.Reload();
                break;

            case InvoiceViewModel invoice:
                // Pick up changes saved in Settings.
                invoice.RefreshSettings();
                break;
        }
    }

    public SectionViewModel Current
    {
        get => _current;
        set
        {
            // Set returns false for the section already shown, so re-selecting it does not reload.
            // Null is ignored, so once the constructor sets Current it stays non-null, which
            // CurrentContent relies on.
            if (value is null || !Set(ref _current, value))
            {
                return;
            }

            // Refresh runs before CurrentContent is raised, so the view binds to data that has
            // already been reloaded.
            Refresh(value);
            Raise(nameof(CurrentContent));
        }
    }

    public object CurrentContent => Current.Content;

    public string DatabaseFile => _services.Database.File;
}

public sealed class SectionViewModel : ObservableObject
{
    private readonly string _englishTitle;
    private readonly LocalizationService _localization;
    private readonly Func<object> _build;
    private object? _content;

    public SectionViewModel(string title, LocalizationService localization, Func<object> build)
    {
        _englishTitle = title;
        _localization = localization;
        _build = build;
        // Titles are re-read whenever the language changes.
        _localization.LanguageChanged += (_, _) => Raise(nameof(Title));
    }

    public string Title => _localization.Text(_englishTitle);

    // Build the section (and its database rows) only when the user opens it.
    public object Content => _content ??= _build();

    public bool IsBuilt => _content is not null;
}

public sealed class PlaceholderViewModel
{
    public PlaceholderViewModel(string title)
    {
        Title = title;
        Message = title + " is not built yet.";
    }

    public string Title { get; }
    public string Message { get; }
}
