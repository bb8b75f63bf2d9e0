/*
 * Backs the settings screen: language and four on/off options that write through to the settings
 * store, read-only licence details, and CSV import of customers and products. Each option setter
 * saves only when the value actually changes, and the start values are read once in the
 * constructor. The view must assign the file-picker delegates and ShowResult before the import
 * commands run; otherwise an import silently does nothing or shows no outcome. Each import reads a
 * header row, checks the required columns, then validates and stores one row at a time, collecting
 * counts and line-numbered errors into a summary.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ZugferdApp.App.Mvvm;
using ZugferdApp.App.Services;
using ZugferdApp.Core.Domain;
using ZugferdApp.Data;

namespace ZugferdApp.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppServices _services;
    private string _selectedLanguage;
    private bool _printProductDescriptionOnInvoice;
    private bool _printProductDescriptionOnQuotation;
    private bool _enableXRechnung;
    private bool _enableCollection;
    internal AppServices Services => _services;
    public IReadOnlyList<string> Languages { get; } = ["Deutsch", "English"];

    public SettingsViewModel(AppServices services)
    {
        _services = services;
        ImportCustomersCommand = new RelayCommand(ImportCustomers);
        ImportProductsCommand = new RelayCommand(ImportProducts);
        // The start language comes from the localization service rather than the settings store,
        // and maps onto exactly the two entries in Languages.
        _selectedLanguage = _services.Localization.IsGerman ? "Deutsch" : "English";
        _printProductDescriptionOnInvoice = _services.Settings.GetBoolean(SettingsRepository.PrintProductDescriptionOnInvoice, true);
        _printProductDescriptionOnQuotation = _services.Settings.GetBoolean(SettingsRepository.PrintProductDescriptionOnQuotation, true);
        _enableXRechnung = _services.Settings.GetBoolean("invoice.enableXRechnung", false);
        _enableCollection = _services.Settings.GetBoolean("collection.enabled", false);
        // Each language change re-raises the three licence properties so bound text is read again.
        _services.Localization.LanguageChanged += (_, _) => RefreshLicenseInformation();
    }

    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // The language service is called only when Set reports a change, so assigning the
            // current language again does nothing.
            if (Set(ref _selectedLanguage, value))
                _services.Localization.SetLanguage(value);
        }
    }

    public bool PrintProductDescriptionOnInvoice
    {
        get => _printProductDescriptionOnInvoice;
        set
        {
            // The key is the repository constant also read in the constructor, where a missing
            // entry defaults to true.
            if (Set(ref _printProductDescriptionOnInvoice, value))
                _services.Settings.SetBoolean(SettingsRepository.PrintProductDescriptionOnInvoice, value);
        }
    }

    public bool PrintProductDescriptionOnQuotation
    {
        get => _printProductDescriptionOnQuotation;
        set
        {
            if (Set(ref _printProductDescriptionOnQuotation, value))
                _services.Settings.SetBoolean(SettingsRepository.PrintProductDescriptionOnQuotation, value);
        }
    }

    public bool EnableXRechnung
    {
        get => _enableXRechnung;
        set
        {
            // These literal keys must stay identical to the ones read in the constructor, or a
            // saved value would not be found on the next start.
            if (Set(ref _enableXRechnung, value))
                _services.Settings.SetBoolean("invoice.enableXRechnung", value);
        }
    }

    public bool EnableCollection
    {
        get => _enableCollection;
        set
        {
            if (Set(ref _enableCollection, value))
                _services.Settings.SetBoolean("collection.enabled", value);
        }
    }

    /// <summary>
    /// These three properties have no backing fields and raise no notifications of their own;
    /// RefreshLicenseInformation is what tells bindings to read them again.
    /// </summary>
    public bool HasActiveLicense => _services.License.HasValidLicense;
    public string LicensedTo => _services.License.Current?.LicensedTo ?? string.Empty;
    public string LicenseNumber => _services.License.Current?.LicenseNumber ?? string.Empty;

    public void RefreshLicenseInformation()
    {
        Raise(nameof(HasActiveLicense));
        Raise(nameof(LicensedTo));
        Raise(nameof(LicenseNumber));
    }

    public RelayCommand ImportCustomersCommand { get; }
    public RelayCommand ImportProductsCommand { get; }
    /// <summary>
    /// The view supplies these pickers; returning null or a blank path cancels the import without a
    /// message.
    /// </summary>
    public Func<string?>? SelectCustomerCsvFile { get; set; }
    public Func<string?>? SelectProductCsvFile { get; set; }
    /// <summary>
    /// The flag is true when the message reports a failure.
    /// </summary>
    public Action<string, bool>? ShowResult { get; set; }

    private void ImportCustomers()
    {
        var file = SelectCustomerCsvFile?.Invoke();
        if (string.IsNullOrWhiteSpace(file)) return;

        try
        {
            // Whole-file failures land in the catch below: unreadable file, empty file, missing or
            // duplicate header names, or an unclosed quote in the header. Row problems are counted
            // in the result instead.
            var result = ImportCustomerCsv(file);
            var message = $"Customer import completed.\n\n" +
                          $"Imported: {result.Imported}\n" +
                          $"Skipped (duplicate customer number): {result.Skipped}\n" +
                          $"Errors: {result.Errors}";

            // At most eight row errors are listed, though the counts stay complete: 20 failing
            // rows show "Errors: 20" with eight detail lines.
            if (result.ErrorMessages.Count > 0)
                message += "\n\n" + string.Join("\n", result.ErrorMessages.Take(8));

            // Skipped duplicates alone do not mark the result as an error; only failed rows do.
            ShowResult?.Invoke(_services.Localization.Text(message), result.Errors > 0);
        }
        catch (Exception ex)
        {
            ShowResult?.Invoke(_services.Localization.Text("The customer file could not be imported.\n\n" + _services.Localization.ErrorDetails(ex)), true);
        }
    }

    private void ImportProducts()
    {
        var file = SelectProductCsvFile?.Invoke();
        if (string.IsNullOrWhiteSpace(file)) return;

        try
        {
            var result = ImportProductCsv(file);
            var message = $"Product import completed.\n\n" +
                          $"Imported: {result.Imported}\n" +
                          $"Skipped (duplicate product code): {result.Skipped}\n" +
                          $"Errors: {result.Errors}";

            if (result.ErrorMessages.Count > 0)
                message += "\n\n" + string.Join("\n", result.ErrorMessages.Take(8));

            ShowResult?.Invoke(_services.Localization.Text(message), result.Errors > 0);
        }
        catch (Exception ex)
        {
            ShowResult?.Invoke(_services.Localization.Text("The product file could not be imported.\n\n" + _services.Localization.ErrorDetails(ex)), true);
        }
    }

    /// <summary>
    /// Header names are trimmed, stripped of a leading byte order mark and matched
    /// case-insensitively. ToDictionary throws when two headers share a name, which aborts the
    /// whole import.
    /// </summary>
    private ImportResult ImportProductCsv(string file)
    {
        using var reader = new StreamReader(file, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var headerLine = reader.ReadLine() ?? throw new InvalidDataException("The CSV file is empty.");
        var headers = ParseCsvLine(headerLine)
            .Select((name, index) => new { Name = name.Trim().TrimStart('\uFEFF'), Index = index })
            .ToDictionary(item => item.Name, item => item.Index, StringComparer.OrdinalIgnoreCase);

        // Description is the one optional column read here; a missing optional column simply
        // yields empty strings through Value.
        var required = new[] { "ProductCode", "Name", "DefaultUnitPrice", "UnitCode", "Type", "OnHand", "TrackItems", "LeadTimeDays" };
        var missing = required.Where(column => !headers.ContainsKey(column)).ToList();
        if (missing.Count > 0)
            throw new InvalidDataException("Missing required column(s): " + string.Join(", ", missing));

        // Returns the trimmed cell, or an empty string when the column is absent or the row has
        // fewer cells than the header.
        string Value(string column, List<string> values)
            => headers.TryGetValue(column, out var index) && index < values.Count
                ? values[index].Trim()
                : string.Empty;

        // Existing codes are loaded once into a case-insensitive set, and each imported code is
        // added to it. As a result, "A1" and "a1" in the same file count as one product, and the
        // second is skipped.
        var existingCodes = _services.Products.All()
            .Select(product => product.ProductCode)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var result = new ImportResult();
        string? line;
        var lineNumber = 1;
        while ((line = reader.ReadLine()) is not null)
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                var values = ParseCsvLine(line);
                var code = Value("ProductCode", values);
                if (string.IsNullOrWhiteSpace(code)) throw new InvalidDataException("ProductCode is empty.");
                // The duplicate check comes before any other validation, so a duplicate row with
                // bad values is counted as skipped, not as an error.
                if (existingCodes.Contains(code))
                {
                    result.Skipped++;
                    continue;
                }

                var name = Value("Name", values);
                if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Name is empty.");

                // Invariant culture means the decimal point is a dot: "1234.50" and "1,234.50"
                // both give 1234.5, and negative prices are rejected.
                if (!decimal.TryParse(Value("DefaultUnitPrice", values), NumberStyles.Number, CultureInfo.InvariantCulture, out var unitPrice) || unitPrice < 0m)
                    throw new InvalidDataException("DefaultUnitPrice must be a non-negative number using a decimal point.");

                if (!decimal.TryParse(Value("OnHand", values), NumberStyles.Number, CultureInfo.InvariantCulture, out var onHand) || onHand < 0m)
                    throw new InvalidDataException("OnHand must be a non-negative number.");

                if (!TryParseBoolean(Value("TrackItems", values), out var trackItems))
                    throw new InvalidDataException("TrackItems must be true/false, yes/no or 1/0.");

                // Zero is rejected here, unlike PaymentTermDays in the customer import.
                if (!int.TryParse(Value("LeadTimeDays", values), NumberStyles.Integer, CultureInfo.InvariantCulture, out var leadTimeDays) || leadTimeDays < 1)
                    throw new InvalidDataException("LeadTimeDays must be a whole number of at least 1.");

                // The value is uppercased before the length check, so "kgm" is stored as "KGM";
                // only the length is validated, not the code itself.
                var unitCode = Value("UnitCode", values).ToUpperInvariant();
                if (unitCode.Length != 3)
                    throw new InvalidDataException("UnitCode must contain a three-character code such as C62, KGM or HUR.");

                var type = Value("Type", values);
                if (string.IsNullOrWhiteSpace(type))
                    throw new InvalidDataException("Type is empty.");

                var product = new Product
                {
                    ProductCode = code,
                    Name = name,
                    Description = NullIfEmpty(Value("Description", values)),
                    DefaultUnitPrice = unitPrice,
                    UnitCode = unitCode,
                    ProductType = type,
                    OnHand = onHand,
                    TrackInventory = trackItems,
                    LeadTimeDays = leadTimeDays
                };

                // Rows are stored one at a time, so rows before a failing row remain stored, and
                // later rows are still attempted.
                _services.Products.Add(product);
                existingCodes.Add(code);
                result.Imported++;
            }
            catch (Exception ex)
            {
                result.Errors++;
                result.ErrorMessages.Add($"Line {lineNumber}: {_services.Localization.ErrorDetails(ex)}");
            }
        }

        return result;
    }

    /// <summary>
    /// Follows the product import, but checks duplicates per row against the customer repository
    /// instead of a local set of numbers.
    /// </summary>
    private ImportResult ImportCustomerCsv(string file)
    {
        using var reader = new StreamReader(file, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var headerLine = reader.ReadLine() ?? throw new InvalidDataException("The CSV file is empty.");
        var headers = ParseCsvLine(headerLine)
            .Select((name, index) => new { Name = name.Trim().TrimStart('\uFEFF'), Index = index })
            .ToDictionary(item => item.Name, item => item.Index, StringComparer.OrdinalIgnoreCase);

        // ContactPerson, VatNumber, Email and Phone are optional; when the column is missing or
        // blank, each ends up null.
        var required = new[] { "CustomerNumber", "CompanyName", "Street", "StreetNumber", "Postcode", "City", "Country", "ElectronicInvoice", "Currency", "PaymentTermDays" };
        var missing = required.Where(column => !headers.ContainsKey(column)).ToList();
        if (missing.Count > 0)
            throw new InvalidDataException("Missing required column(s): " + string.Join(", ", missing));

        string Value(string column, List<string> values)
            => headers.TryGetValue(column, out var index) && index < values.Count
                ? values[index].Trim()
                : string.Empty;

        var result = new ImportResult();
        string? line;
        var lineNumber = 1;
        while ((line = reader.ReadLine()) is not null)
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                var values = ParseCsvLine(line);
                var customerNumber = Value("CustomerNumber", values);
                if (string.IsNullOrWhiteSpace(customerNumber))
                    throw new InvalidDataException("CustomerNumber is empty.");

                // As with products, a taken number is skipped before the rest of the row is
                // validated.
                if (!_services.Customers.IsCustomerNumberFree(customerNumber))
                {
                    result.Skipped++;
                    continue;
                }

                var companyName = Value("CompanyName", values);
                if (string.IsNullOrWhiteSpace(companyName))
                    throw new InvalidDataException("CompanyName is empty.");

                if (!TryParseBoolean(Value("ElectronicInvoice", values), out var electronic))
                    throw new InvalidDataException("ElectronicInvoice must be true/false, yes/no or 1/0.");

                // Zero days is allowed, meaning payment due immediately.
                if (!int.TryParse(Value("PaymentTermDays", values), NumberStyles.Integer, CultureInfo.InvariantCulture, out var paymentTermDays) || paymentTermDays < 0)
                    throw new InvalidDataException("PaymentTermDays must be a non-negative whole number.");

                var customer = new Customer
                {
                    CustomerNumber = customerNumber,
                    CompanyName = companyName,
                    ContactPerson = NullIfEmpty(Value("ContactPerson", values)),
                    Street = Value("Street", values),
                    HouseNumber = Value("StreetNumber", values),
                    PostalCode = Value("Postcode", values),
                    City = Value("City", values),
                    Country = Value("Country", values),
                    VatNumber = NullIfEmpty(Value("VatNumber", values)),
                    ElectronicInvoice = electronic,
                    DefaultCurrency = Value("Currency", values),
                    DefaultPaymentTermDays = paymentTermDays,
                    Email = NullIfEmpty(Value("Email", values)),
                    Phone = NullIfEmpty(Value("Phone", values))
                };

                // Country and currency are checked only by length and stored as written, so "de"
                // passes unchanged; the check runs before Add, so an invalid row is never stored.
                if (customer.Country.Length != 2) throw new InvalidDataException("Country must contain a two-letter code.");
                if (customer.DefaultCurrency.Length != 3) throw new InvalidDataException("Currency must contain a three-letter code.");

                _services.Customers.Add(customer);
                result.Imported++;
            }
            catch (Exception ex)
            {
                result.Errors++;
                result.ErrorMessages.Add($"Line {lineNumber}: {_services.Localization.ErrorDetails(ex)}");
            }
        }

        return result;
    }

    /// <summary>
    /// Errors and ErrorMessages grow together in each catch, so Errors always equals
    /// ErrorMessages.Count.
    /// </summary>
    private sealed class ImportResult
    {
        public int Imported { get; set; }
        public int Skipped { get; set; }
        public int Errors { get; set; }
        public List<string> ErrorMessages { get; } = [];
    }

    /// <summary>
    /// Whitespace-only values become null; other values are returned unchanged, and they are
    /// already trimmed by Value.
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Matching ignores case and accepts English and German words. An empty cell returns false, so
    /// a blank required flag fails the row.
    /// </summary>
    private static bool TryParseBoolean(string value, out bool result)
    {
        switch (value.Trim().ToUpperInvariant())
        {
            case "TRUE":
            case "YES":
            case "JA":
            case "1":
            case "Y":
                result = true;
                return true;
            case "FALSE":
            case "NO":
            case "NEIN":
            case "0":
            case "N":
                result = false;
                return true;
            default:
                result = false;
                return false;
        }
    }

    /// <summary>
    /// Splits on commas outside quotes, and quotes may open or close anywhere in a cell. Example: a
    /// ""b"", c" followed by ,d (the first cell opening with a quote) yields a "b", c and d. The
    /// result always has at least one cell: an empty line gives one empty cell, and "x," gives "x"
    /// and "".
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;

        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (character == '"')
            {
                // A doubled quote is a literal quote only inside a quoted section; outside, the
                // pair opens and closes quoting and adds nothing.
                if (quoted && index + 1 < line.Length && line[index + 1] == '"')
                {
                    cell.Append('"');
                    index++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (character == ',' && !quoted)
            {
                result.Add(cell.ToString());
                cell.Clear();
            }
            else
            {
                cell.Append(character);
            }
        }

        // In a data row this error becomes a row error; in the header it aborts the import.
        if (quoted) throw new InvalidDataException("A quoted CSV field is not closed.");
        result.Add(cell.ToString());
        return result;
    }
}
