/*
 * Builds the application's shared service graph in one place. A single Database is created from
 * the optional file path and migrated, and then each repository is constructed over that same
 * instance and exposed as a read-only property. The standalone logo, VAT, localization and license
 * services are created alongside them.
 */
using ZugferdApp.Core.Validation;
using ZugferdApp.Data;

namespace ZugferdApp.App.Services;

public sealed class AppServices
{
    public AppServices(string? databaseFile = null)
    {
        Database = new Database(databaseFile);
        Database.Migrate();
        Company = new CompanyRepository(Database);
        Customers = new CustomerRepository(Database);
        Products = new ProductRepository(Database);
        Invoices = new InvoiceRepository(Database);
        Quotations = new QuotationRepository(Database);
        Settings = new SettingsRepository(Database);
        Logos = new LogoStore();
        Vat = new VatService();
        // Settings is assigned before this line because the localization service is handed the
        // settings repository.
        Localization = new LocalizationService(Settings);
        License = new LicenseService();
    }

    public Database Database { get; }
    public CompanyRepository Company { get; }
    public CustomerRepository Customers { get; }
    public ProductRepository Products { get; }
    public InvoiceRepository Invoices { get; }
    public QuotationRepository Quotations { get; }
    public SettingsRepository Settings { get; }
    public LogoStore Logos { get; }
    public VatService Vat { get; }
    public LocalizationService Localization { get; }
    public LicenseService License { get; }
}
