/*
 * Translates the application's English interface strings into German when the saved interface
 * language is German, and swaps the WPF string resources to match. The constructor reads the
 * stored language, reduces it to "de" or "en", and publishes itself through the static Active
 * property. Apply swaps the merged Localization/Strings.*.xaml dictionary and sets the UI culture.
 * SetLanguage saves a changed language, calls Apply and then raises LanguageChanged. Text tries a
 * whole-message match first and otherwise rewrites known phrases in a fixed order; ResourceText
 * prefers a XAML resource, and ErrorDetails turns exceptions into German messages.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using ZugferdApp.Data;

namespace ZugferdApp.App.Services;

public sealed class LocalizationService
{
    /// <summary>
    /// Whole-message translations, keyed by the exact English text and compared ordinally, so case
    /// and punctuation must match exactly. A string found here is returned directly and never goes
    /// through the phrase replacements. Because the initializer uses indexer assignment, a repeated
    /// key silently overwrites the earlier value instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> GermanMessages = new(StringComparer.Ordinal)
    {
        ["Invoice"] = "Rechnung",
        ["Customers"] = "Kunden",
        ["Quotations"] = "Angebote",
        ["New quotation"] = "Neues Angebot",
        ["Draft"] = "Entwurf",
        ["Final"] = "Abgeschlossen",
        ["All"] = "Alle",
        ["Finalised"] = "Finalisiert",
        ["Finalised only"] = "Nur finalisierte",
        ["Drafts only"] = "Nur Entwürfe",
        ["Converted"] = "Umgewandelt",
        ["Products"] = "Produkte",
        ["Archive"] = "Archiv",
        ["Company"] = "Unternehmen",
        ["Settings"] = "Einstellungen",
        ["Choose ZUGFeRD / Factur-X PDF files"] = "ZUGFeRD-/Factur-X-PDF-Dateien auswählen",
        ["Select folder for extracted XML files"] = "Ordner für extrahierte XML-Dateien auswählen",
        ["XML extraction"] = "XML-Extraktion",
        ["Your demo quota of 10 invoices for this month has been used up. You can finalise more invoices next month, or contact sales@vendor.example to sign up for a licence and remove the monthly limit."] = "Ihr Demo-Kontingent von 10 Rechnungen für diesen Monat ist aufgebraucht. Sie können im nächsten Monat weitere Rechnungen abschließen oder sich unter sales@vendor.example für eine Lizenz ohne monatliche Begrenzung anmelden.",
        ["On-hand"] = "Bestand",
        ["The licence code is invalid or has been changed."] = "Der Lizenzcode ist ungültig oder wurde verändert.",
        ["The licence was activated successfully."] = "Die Lizenz wurde erfolgreich aktiviert.",
        ["Licence activation"] = "Lizenzaktivierung",
        ["Licence information"] = "Lizenzinformationen",
        ["Licensed to"] = "Lizenziert für",
        ["Licence number"] = "Lizenznummer",
        ["Draft saved."] = "Entwurf gespeichert.",
        ["Saved."] = "Gespeichert.",
        ["Deleted."] = "Gelöscht.",
        ["Invoice deleted."] = "Rechnung gelöscht.",
        ["Quotation saved."] = "Angebot gespeichert.",
        ["Quotation deleted."] = "Angebot gelöscht.",
        ["Invoice created from quotation."] = "Rechnung aus Angebot erstellt.",
        ["Create invoice"] = "Rechnung erstellen",
        ["Open invoice"] = "Rechnung öffnen",
        ["The invoice created from this quotation could not be found."] = "Die aus diesem Angebot erstellte Rechnung wurde nicht gefunden.",
        ["Add at least one quotation line."] = "Fügen Sie mindestens eine Angebotsposition hinzu.",
        ["this draft"] = "diesen Entwurf",
        ["The invoice could not be deleted."] = "Die Rechnung konnte nicht gelöscht werden.",
        ["The draft could not be saved."] = "Der Entwurf konnte nicht gespeichert werden.",
        ["No customer selected."] = "Kein Kunde ausgewählt.",
        ["The buyer reference is empty. Enter it when the customer supplied a routing or contact reference."] = "Die Käuferreferenz ist leer. Tragen Sie sie ein, wenn der Kunde eine Leitweg-ID, Routing- oder Kontaktreferenz angegeben hat.",
        ["Piece"] = "Stück",
        ["Hour"] = "Stunde",
        ["Day"] = "Tag",
        ["Week"] = "Woche",
        ["Month"] = "Monat",
        ["Year"] = "Jahr",
        ["Service unit"] = "Leistungseinheit",
        ["Kilogram"] = "Kilogramm",
        ["Gram"] = "Gramm",
        ["Tonne"] = "Tonne",
        ["Litre"] = "Liter",
        ["Metre"] = "Meter",
        ["Square metre"] = "Quadratmeter",
        ["Cubic metre"] = "Kubikmeter",
        ["Kilometre"] = "Kilometer",
        ["Set"] = "Satz",
        ["Pair"] = "Paar",
        ["Box"] = "Karton",
        ["Packet"] = "Paket",
        ["Kilowatt hour"] = "Kilowattstunde",
        ["Custom unit…"] = "Benutzerdefinierte Einheit…",
        ["Item"] = "Artikel",
        ["Project"] = "Projekt",
        ["Service"] = "Dienstleistung",
        ["Package"] = "Paket",
        ["Other"] = "Sonstiges",
        ["Standard rate"] = "Regelsteuersatz",
        ["Reduced rate"] = "Ermäßigter Steuersatz",
        ["Reverse charge"] = "Steuerschuldnerschaft des Leistungsempfängers",
        ["§ 13b UStG – Reverse charge"] = "§ 13b UStG – Steuerschuldnerschaft des Leistungsempfängers",
        ["The recipient is liable for the VAT under § 13b UStG. Both VAT numbers are required."] = "Nach § 13b UStG schuldet der Leistungsempfänger die Umsatzsteuer. Beide Umsatzsteuer-Identifikationsnummern sind erforderlich.",
        ["Intra-community supply"] = "Innergemeinschaftliche Lieferung",
        ["Exempt"] = "Steuerbefreit",
        ["Small business, § 19 UStG"] = "Kleinunternehmerregelung, § 19 UStG",
        ["Select a customer."] = "Wählen Sie einen Kunden aus.",
        ["Not saved — fix the problems listed below."] = "Nicht gespeichert – beheben Sie die unten aufgeführten Probleme.",
        ["A finalised invoice cannot be edited."] = "Eine abgeschlossene Rechnung kann nicht bearbeitet werden.",
        ["The CSV file is empty."] = "Die CSV-Datei ist leer.",
        ["A quoted CSV field is not closed."] = "Ein in Anführungszeichen gesetztes CSV-Feld ist nicht geschlossen.",
        ["Something went wrong."] = "Es ist ein Fehler aufgetreten.",
        ["Your saved data is unaffected."] = "Ihre gespeicherten Daten sind nicht betroffen.",
        ["The preview cannot be shown here"] = "Die Vorschau kann hier nicht angezeigt werden",
        ["Customer import completed."] = "Kundenimport abgeschlossen.",
        ["Product import completed."] = "Produktimport abgeschlossen.",
        ["The customer file could not be imported."] = "Die Kundendatei konnte nicht importiert werden.",
        ["The product file could not be imported."] = "Die Produktdatei konnte nicht importiert werden.",
        ["The quotation preview could not be generated."] = "Die Angebotsvorschau konnte nicht erstellt werden.",
        ["The quotation could not be generated."] = "Das Angebot konnte nicht erstellt werden.",
        ["The quotation PDF could not be saved."] = "Die Angebots-PDF konnte nicht gespeichert werden.",
        ["That invoice is no longer there."] = "Diese Rechnung ist nicht mehr vorhanden.",
        ["A copy is ready on the invoice screen."] = "Eine Kopie ist im Rechnungsbereich bereit.",
        ["That invoice has no stored document."] = "Für diese Rechnung ist kein Dokument gespeichert.",
        ["The invoice as it was issued."] = "Die Rechnung in der ausgestellten Fassung.",
        ["This invoice has no stored XML document. XML is stored for customers marked as Electronic invoice (ZUGFeRD) and for invoices finalised with XRechnung."] = "Für diese Rechnung ist kein XML-Dokument gespeichert. XML wird für Kunden mit der Kennzeichnung „Elektronische Rechnung (ZUGFeRD)“ sowie für mit XRechnung abgeschlossene Rechnungen gespeichert.",
        ["The XML preview window could not be opened."] = "Das XML-Vorschaufenster konnte nicht geöffnet werden.",
        ["The logo could not be used."] = "Das Logo konnte nicht verwendet werden.",
        ["The invoice was finalised, but the copy could not be written."] = "Die Rechnung wurde abgeschlossen, aber die Kopie konnte nicht gespeichert werden.",
        ["The electronic invoice could not be validated."] = "Die elektronische Rechnung konnte nicht validiert werden.",
        ["The invoice could not be generated."] = "Die Rechnung konnte nicht erstellt werden.",
        ["The preview could not be generated."] = "Die Vorschau konnte nicht erstellt werden.",
        ["Draft reopened."] = "Entwurf erneut geöffnet.",
        ["This is exactly what will be archived and sent."] = "Dies ist genau die Version, die archiviert und versendet wird.",
        ["Draft preview — this invoice cannot be finalised until the problems are fixed."] = "Entwurfsvorschau – diese Rechnung kann erst abgeschlossen werden, wenn die Probleme behoben sind.",
        ["Cannot delete this customer because one or more invoices are associated with it."] = "Dieser Kunde kann nicht gelöscht werden, da ihm eine oder mehrere Rechnungen zugeordnet sind.",
        ["The invoice cannot be finalised"] = "Die Rechnung kann nicht abgeschlossen werden",
        ["The electronic invoice is not valid"] = "Die elektronische Rechnung ist ungültig",
        ["The XRechnung cannot be finalised"] = "Die XRechnung kann nicht abgeschlossen werden",
        ["The generated XRechnung is not valid"] = "Die erzeugte XRechnung ist ungültig",
        ["Save XRechnung XML"] = "XRechnung-XML speichern",
        ["Correct the following information and click XRechnung again."] = "Korrigieren Sie die folgenden Angaben und klicken Sie anschließend erneut auf „XRechnung“.",
        ["Correct the following information and click Finalize again."] = "Korrigieren Sie die folgenden Angaben und klicken Sie anschließend erneut auf „Abschließen“.",
    };

    /// <summary>
    /// Substring replacements that Text applies one after another, each on the output of the
    /// previous one, when a string has no exact entry in GermanMessages. The order matters: a
    /// longer phrase must come before a shorter phrase it contains. For example, "Invoice date"
    /// comes before "Invoice" and becomes "Rechnungsdatum", not "Rechnung date"; likewise "Street
    /// number" comes before "Street". Some pairs reorder a sentence around inserted text: "Delete
    /// customer \"Acme\"?" becomes "Kunde „Acme“ wirklich löschen?".
    /// </summary>
    private static readonly KeyValuePair<string, string>[] GermanPhrases =
    [
        new(" could not be exported.", " konnte nicht exportiert werden."),
        new("Exported ", "Exportiert: "),
        new(" skipped — drafts have no documents until they are finalised.", " übersprungen – Entwürfe haben erst nach dem Abschließen Dokumente."),
        new("Deleted ", "Gelöscht: "),
        new(" kept — finalised invoices cannot be deleted.", " beibehalten – abgeschlossene Rechnungen können nicht gelöscht werden."),
        new("This cannot be undone.", "Dies kann nicht rückgängig gemacht werden."),
        new("Delete quotation ", "Angebot "),
        new("? This action cannot be undone.", " wirklich löschen? Diese Aktion kann nicht rückgängig gemacht werden."),
        new("Are you sure you want to permanently delete invoice ", "Möchten Sie dauerhaft die Rechnung "),
        new("? This action cannot be undone.", " wirklich dauerhaft löschen? Diese Aktion kann nicht rückgängig gemacht werden."),
        new("The invoice could not be deleted.", "Die Rechnung konnte nicht gelöscht werden."),
        new("The draft could not be saved.", "Der Entwurf konnte nicht gespeichert werden."),
        new("Finalise this invoice as ", "Diese Rechnung als "),
        new(" and create its XRechnung XML?\n\nIt will be numbered, archived and can no longer be changed.", " abschließen und die XRechnung-XML erzeugen?\n\nSie wird nummeriert und archiviert und kann anschließend nicht mehr geändert werden."),
        new("?\n\nIt will be numbered, archived and can no longer be changed.", " abschließen?\n\nSie wird nummeriert und archiviert und kann anschließend nicht mehr geändert werden."),
        new("It will be numbered, archived and can no longer be changed.", "Sie wird nummeriert und archiviert und kann anschließend nicht mehr geändert werden."),
        new("Delete customer \"", "Kunde „"),
        new("Delete product \"", "Produkt „"),
        new("\"?", "“ wirklich löschen?"),
        new("Invoices already issued keep their own copy of the description and price, so they are unaffected.", "Bereits ausgestellte Rechnungen behalten ihre eigene Kopie der Beschreibung und des Preises und bleiben daher unverändert."),
        new("The preview could not be generated.", "Die Vorschau konnte nicht erstellt werden."),
        new("The electronic invoice could not be validated.", "Die elektronische Rechnung konnte nicht validiert werden."),
        new("The XRechnung could not be generated.", "Die XRechnung konnte nicht erzeugt werden."),
        new("No invoice has been finalised. Correct the underlying issue and click XRechnung again.", "Es wurde keine Rechnung abgeschlossen. Beheben Sie das zugrunde liegende Problem und klicken Sie anschließend erneut auf „XRechnung“."),
        new("No invoice has been finalised. Correct the underlying issue and click Finalize again.", "Es wurde keine Rechnung abgeschlossen. Beheben Sie das zugrunde liegende Problem und klicken Sie anschließend erneut auf „Abschließen“."),
        new("The invoice could not be generated.", "Die Rechnung konnte nicht erstellt werden."),
        new("Finalised as ", "Abgeschlossen als "),
        new(" and XRechnung XML saved.", " und XRechnung-XML gespeichert."),
        new("The invoice was finalised, but the XRechnung XML copy could not be written.", "Die Rechnung wurde abgeschlossen, aber die Kopie der XRechnung-XML konnte nicht gespeichert werden."),
        new(" and saved.", " und gespeichert."),
        new("The invoice was finalised as ", "Die Rechnung wurde abgeschlossen als "),
        new(", but the additional copy could not be saved.", ", die zusätzliche Kopie konnte jedoch nicht gespeichert werden."),
        new("The invoice cannot be finalised", "Die Rechnung kann nicht abgeschlossen werden"),
        new("The XRechnung cannot be finalised", "Die XRechnung kann nicht abgeschlossen werden"),
        new("The generated XRechnung is not valid", "Die erzeugte XRechnung ist ungültig"),
        new("The electronic invoice is not valid", "Die elektronische Rechnung ist ungültig"),
        new("Correct the following information and click Finalize again.", "Korrigieren Sie die folgenden Angaben und klicken Sie anschließend erneut auf „Abschließen“."),
        new("Correct the following information and click XRechnung again.", "Korrigieren Sie die folgenden Angaben und klicken Sie anschließend erneut auf „XRechnung“."),
        new("How to fix:", "So beheben Sie das Problem:"),
        new("A line has no description.", "Die Position enthält keine Beschreibung."),
        new("A line has no unit.", "Für die Position ist keine Einheit ausgewählt."),
        new("A line has an invalid unit price.", "Die Position enthält einen ungültigen Einzelpreis."),
        new("no product or service code is entered.", "es wurde kein Produkt- oder Leistungscode eingetragen."),
        new("Invoice lines", "Rechnungspositionen"),
        new("Totals", "Summen"),
        new("Electronic invoice", "Elektronische Rechnung"),
        new("Open Company setup, complete the missing or invalid field, and save.", "Öffnen Sie die Unternehmenseinstellungen, ergänzen oder korrigieren Sie das Feld und speichern Sie."),
        new("Open Customers, select this customer, complete the missing or invalid field, and save.", "Öffnen Sie „Kunden“, wählen Sie den Kunden aus, ergänzen oder korrigieren Sie das Feld und speichern Sie."),
        new("Return to the invoice lines and correct the indicated line.", "Kehren Sie zu den Rechnungspositionen zurück und korrigieren Sie die angegebene Position."),
        new("Review the quantities, prices, discounts and VAT on the invoice lines.", "Prüfen Sie Mengen, Preise, Rabatte und Umsatzsteuer der Rechnungspositionen."),
        new("Correct the indicated field on the invoice.", "Korrigieren Sie das angegebene Feld in der Rechnung."),
        new("Enter the buyer reference. For a public authority this is the Leitweg-ID.", "Tragen Sie die Käuferreferenz ein. Bei einer Behörde ist dies die Leitweg-ID."),
        new("Enter the company email address before creating an XRechnung.", "Tragen Sie vor dem Erstellen einer XRechnung die E-Mail-Adresse des Unternehmens ein."),
        new("Enter the company phone number before creating an XRechnung.", "Tragen Sie vor dem Erstellen einer XRechnung die Telefonnummer des Unternehmens ein."),
        new("Enter the customer email address before creating an XRechnung.", "Tragen Sie vor dem Erstellen einer XRechnung die E-Mail-Adresse des Kunden ein."),
        new("Enter the company IBAN before creating an XRechnung.", "Tragen Sie vor dem Erstellen einer XRechnung die IBAN des Unternehmens ein."),
        new("Correct the invoice data and click Finalize again.", "Korrigieren Sie die Rechnungsdaten und klicken Sie erneut auf „Abschließen“."),
        new("Correct the indicated field on the invoice and click Finalize again.", "Korrigieren Sie das angegebene Feld in der Rechnung und klicken Sie erneut auf „Abschließen“."),
        new("No customer has been selected.", "Es wurde kein Kunde ausgewählt."),
        new("The invoice has no invoice lines.", "Die Rechnung enthält keine Positionen."),
        new("The customer VAT number is missing.", "Die USt-IdNr. des Kunden fehlt."),
        new("The company VAT number or tax number is missing.", "Die USt-IdNr. oder Steuernummer des Unternehmens fehlt."),
        new("The company street is missing.", "Die Straße des Unternehmens fehlt."),
        new("The customer street is missing.", "Die Straße des Kunden fehlt."),
        new("The company IBAN is missing.", "Die IBAN des Unternehmens fehlt."),
        new("The company IBAN has an invalid format.", "Die IBAN des Unternehmens hat ein ungültiges Format."),
        new("The company BIC has an invalid format.", "Die BIC des Unternehmens hat ein ungültiges Format."),
        new("Customer import completed.", "Kundenimport abgeschlossen."),
        new("Product import completed.", "Produktimport abgeschlossen."),
        new("Imported:", "Importiert:"),
        new("Skipped (duplicate customer number):", "Übersprungen (doppelte Kundennummer):"),
        new("Skipped (duplicate product code):", "Übersprungen (doppelter Produktcode):"),
        new("Errors:", "Fehler:"),
        new("Line ", "Zeile "),
        new("Missing required column(s):", "Fehlende Pflichtspalte(n):"),
        new(" is empty.", " ist leer."),
        new(" must be a non-negative number using a decimal point.", " muss eine nichtnegative Zahl mit Dezimalpunkt sein."),
        new(" must be a non-negative number.", " muss eine nichtnegative Zahl sein."),
        new(" must be true/false, yes/no or 1/0.", " muss true/false, yes/no oder 1/0 sein."),
        new(" must be a whole number of at least 1.", " muss eine ganze Zahl von mindestens 1 sein."),
        new(" must be a non-negative whole number.", " muss eine nichtnegative ganze Zahl sein."),
        new(" must contain a three-character code such as C62, KGM or HUR.", " muss einen dreistelligen Code wie C62, KGM oder HUR enthalten."),
        new(" must contain a two-letter code.", " muss einen zweistelligen Code enthalten."),
        new(" must contain a three-letter code.", " muss einen dreistelligen Code enthalten."),
        new("The customer file could not be imported.", "Die Kundendatei konnte nicht importiert werden."),
        new("The product file could not be imported.", "Die Produktdatei konnte nicht importiert werden."),
        new("Not saved —", "Nicht gespeichert –"),
        new("Required", "Erforderlich"),
        new("is required", "ist erforderlich"),
        new("must be", "muss"),
        new("Please enter", "Bitte geben Sie"),
        new("Please select", "Bitte wählen Sie"),
        new("Customer", "Kunde"),
        new("Company", "Unternehmen"),
        new("Invoice date", "Rechnungsdatum"),
        new("Invoice", "Rechnung"),
        new("Product", "Produkt"),
        new("Description", "Beschreibung"),
        new("Quantity", "Menge"),
        new("Unit price", "Einzelpreis"),
        new("VAT number", "USt-IdNr."),
        new("Tax number", "Steuernummer"),
        new("Postcode", "Postleitzahl"),
        new("Country", "Land"),
        new("Currency", "Währung"),
        new("Due date", "Fälligkeitsdatum"),
        new("Buyer reference", "Käuferreferenz"),
        new("Street number", "Hausnummer"),
        new("Street", "Straße"),
        new("City", "Ort"),
        new("Name", "Name"),
        new("Error", "Fehler"),
        new("Warning", "Warnung")
    ];

    /// <summary>
    /// Used only by SetLanguage to save a changed language.
    /// </summary>
    private readonly SettingsRepository _settings;
    /// <summary>
    /// Always "de" or "en", because every assignment goes through Normalize.
    /// </summary>
    private string _language;

    /// <summary>
    /// Holds the most recently constructed instance, so code without an injected reference can
    /// reach the service; it stays null until the first constructor call.
    /// </summary>
    public static LocalizationService? Active { get; private set; }

    /// <summary>
    /// Reads the saved language but does not touch application resources; the XAML strings only
    /// change once Apply is called.
    /// </summary>
    public LocalizationService(SettingsRepository settings)
    {
        _settings = settings;
        // Any stored value starting with "de" (for example "de-AT") or equal to "Deutsch" gives
        // "de"; null, empty or anything else gives "en".
        _language = Normalize(settings.Get(SettingsRepository.UiLanguage));
        Active = this;
    }

    /// <summary>
    /// Raised only by SetLanguage, after Apply, and only when the normalized language actually
    /// changes.
    /// </summary>
    public event EventHandler? LanguageChanged;

    public string Language => _language;
    public bool IsGerman => _language == "de";

    /// <summary>
    /// Needs a running WPF Application, because Application.Current is dereferenced without a null
    /// check.
    /// </summary>
    public void Apply()
    {
        Collection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;
        // Finds the first merged dictionary whose Source path contains "Localization/Strings.",
        // ignoring case; dictionaries without a Source compare as not equal to true and are
        // skipped.
        ResourceDictionary? existing = merged.FirstOrDefault(d =>
            d.Source?.OriginalString.Contains("Localization/Strings.", StringComparison.OrdinalIgnoreCase) == true);
        if (existing is not null)
        {
            // Removing the old dictionary before adding the new one keeps a single language
            // dictionary merged, so repeated Apply calls do not pile up dictionaries.
            merged.Remove(existing);
        }

        // Builds a relative pack path such as "Localization/Strings.de.xaml"; loading fails if no
        // file exists for the current language.
        merged.Add(new ResourceDictionary { Source = new Uri($"Localization/Strings.{_language}.xaml", UriKind.Relative) });
        // Only the UI culture changes; CurrentCulture, which governs number and date formatting,
        // is left as it is.
        CultureInfo.CurrentUICulture = IsGerman
            ? CultureInfo.GetCultureInfo("de-DE")
            : CultureInfo.GetCultureInfo("en-GB");
    }

    public void SetLanguage(string language)
    {
        // Normalizing first means a call with "de-DE" while the language is already "de" counts as
        // no change.
        string normalized = Normalize(language);
        if (_language == normalized)
        {
            // No save, no resource swap and no event when the language is unchanged.
            return;
        }

        _language = normalized;
        // The setting is saved before Apply runs; if Apply throws, the new language is still
        // stored and in _language, but LanguageChanged is not raised.
        _settings.Set(SettingsRepository.UiLanguage, _language);
        Apply();
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the XAML resource when Application.Current exists and the key resolves to a string;
    /// otherwise the English fallback is passed through Text, so it is still translated in German
    /// mode.
    /// </summary>
    public string ResourceText(string key, string fallback)
        => Application.Current?.TryFindResource(key) as string ?? Text(fallback);

    public string Text(string english)
    {
        // In English mode the input comes back unchanged, and so does null or empty input in
        // either language.
        if (!IsGerman || string.IsNullOrEmpty(english))
        {
            return english;
        }

        // An exact match wins outright, so a full sentence that also contains shorter phrase keys
        // gets its own translation rather than a word-by-word one.
        if (GermanMessages.TryGetValue(english, out string? exact))
        {
            return exact;
        }

        string translated = english;
        foreach (KeyValuePair<string, string> pair in GermanPhrases)
        {
            // Ordinal, case-sensitive replacement, so "invoice" in lower case is left alone while
            // "Invoice" is translated.
            translated = translated.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
        }

        return translated;
    }

    /// <summary>
    /// In English mode the raw exception message is shown. In German mode most exception types get
    /// a fixed German sentence instead, because their messages come from the runtime and are not in
    /// this service's tables.
    /// </summary>
    public string ErrorDetails(Exception exception)
    {
        if (!IsGerman)
        {
            return exception.Message;
        }

        // The arms are checked from top to bottom. FileNotFoundException and
        // DirectoryNotFoundException derive from IOException, so they must come before it to keep
        // their specific texts. InvalidDataException messages go through Text, so a message such
        // as "The CSV file is empty." is translated. Subclasses of ArgumentException, such as
        // ArgumentNullException, get the general ArgumentException text. Any other exception falls
        // to the last arm and reports only its type name.
        return exception switch
        {
            UnauthorizedAccessException => "Zugriff verweigert. Prüfen Sie die Datei- und Ordnerberechtigungen.",
            FileNotFoundException => "Die angegebene Datei wurde nicht gefunden.",
            DirectoryNotFoundException => "Der angegebene Ordner wurde nicht gefunden.",
            IOException => "Beim Zugriff auf die Datei oder den Ordner ist ein Ein-/Ausgabefehler aufgetreten.",
            InvalidDataException => Text(exception.Message),
            FormatException => "Die Daten haben ein ungültiges Format.",
            ArgumentException => "Eine Angabe ist ungültig.",
            _ => $"Es ist ein technischer Fehler aufgetreten ({exception.GetType().Name})."
        };
    }

    /// <summary>
    /// Uses null-conditional calls compared with true, so a null value falls through to "en"
    /// without throwing.
    /// </summary>
    private static string Normalize(string? value)
        => (value?.StartsWith("de", StringComparison.OrdinalIgnoreCase) == true
            || value?.Equals("Deutsch", StringComparison.OrdinalIgnoreCase) == true)
            ? "de"
            : "en";
}
