/*
 * Code-behind for a settings view. Whenever a SettingsViewModel becomes the DataContext, it
 * installs dialog and message callbacks into the model, and it switches between the licence
 * panels. Collection registration checks an email address, posts it as JSON through a shared
 * HttpClient and sorts failures into "no connection" or "error" messages. XML extraction asks for
 * PDFs and then a target folder, extracts each PDF's embedded XML to a file name not yet taken,
 * and reports totals. Several members cast DataContext to SettingsViewModel directly, so they
 * assume a model has been assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZugferdApp.App.Services;
using ZugferdApp.App.ViewModels;
using ZugferdApp.Zugferd;

namespace ZugferdApp.App.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Only the "state" field of the registration reply is read; System.Text.Json skips any
        /// other properties by default.
        /// </summary>
        private sealed class CollectionRegistrationResponse
        {
            [JsonPropertyName("state")]
            public string? State { get; init; }
        }

        private static readonly Uri CollectionRegistrationEndpoint =
            new("https://collection-service.example/backend/public/api/register");

        /// <summary>
        /// One client is shared by every instance. When the 30-second timeout is exceeded, the call
        /// throws TaskCanceledException, which the submit handler reports as a missing connection.
        /// </summary>
        private static readonly HttpClient CollectionHttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        public SettingsView()
        {
            InitializeComponent();
            // The view model may arrive after construction, so the wiring is done in the change
            // handler rather than here.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // If DataContext is cleared or set to another type, the callbacks installed earlier
            // stay as they are.
            if (e.NewValue is not SettingsViewModel model)
            {
                return;
            }

            // The view model calls these delegates to get a CSV path or to show an import message,
            // so file dialogs stay in the view.
            model.SelectCustomerCsvFile = SelectCustomerCsvFile;
            model.SelectProductCsvFile = SelectProductCsvFile;
            model.ShowResult = ShowImportResult;
            UpdateLicensePanels(model);
        }

        private void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SettingsViewModel model)
            {
                return;
            }

            // Setting Owner makes the dialog modal to the window that contains this view.
            LicenseActivationWindow window = new(model.Services)
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog returns a nullable bool, and only an explicit true triggers the refresh.
            // The licence is refreshed before the panels are updated so that HasActiveLicense
            // reflects the new state.
            if (window.ShowDialog() == true)
            {
                model.RefreshLicenseInformation();
                UpdateLicensePanels(model);
            }
        }

        private void ShowLicenseInformation_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is shown while no licence is current.
            if (DataContext is not SettingsViewModel model || model.Services.License.Current is not LicenseInformation license)
            {
                return;
            }

            MessageBox.Show(
                $"{model.Services.Localization.Text("Licensed to")}: {license.LicensedTo}\n{model.Services.Localization.Text("Licence number")}: {license.LicenseNumber}",
                model.Services.Localization.Text("Licence information"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void RegisterForCollection_Click(object sender, RoutedEventArgs e)
        {
            // The inline form replaces the button. After a successful submit, the submit handler
            // switches them back.
            ShowCollectionRegistrationButton.Visibility = Visibility.Collapsed;
            CollectionRegistrationPanel.Visibility = Visibility.Visible;
            CollectionRegistrationEmailTextBox.Focus();
        }

        private async void SubmitCollectionRegistration_Click(object sender, RoutedEventArgs e)
        {
            string email = CollectionRegistrationEmailTextBox.Text.Trim();
            if (!MailAddress.TryCreate(email, out MailAddress? validatedMail) ||
                !string.Equals(validatedMail.Address, email, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    ResourceText("Ui_Enter_a_valid_email_address"),
                    ResourceText("Ui_Collection_registration"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                CollectionRegistrationEmailTextBox.Focus();
                return;
            }

            // The controls are locked so that a second click cannot send another request while
            // this one runs. The finally block unlocks them.
            SubmitCollectionRegistrationButton.IsEnabled = false;
            CollectionRegistrationEmailTextBox.IsEnabled = false;
            // Assigning Content directly replaces the button's resource reference. The finally
            // block restores the reference so the caption follows resource changes again.
            SubmitCollectionRegistrationButton.Content = ResourceText("Ui_Registration_in_progress");

            try
            {
                using HttpResponseMessage response = await CollectionHttpClient.PostAsJsonAsync(
                    CollectionRegistrationEndpoint,
                    new { email });
                // A non-success status throws HttpRequestException with StatusCode set. That case
                // skips the first catch and reaches the general error message.
                response.EnsureSuccessStatusCode();

                var result = await response.Content.ReadFromJsonAsync<CollectionRegistrationResponse>();
                // A null body, or any state other than "success" in any letter case, is treated as
                // a failure.
                if (!string.Equals(result?.State, "success", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The registration service returned an unexpected response.");
                }

                if (DataContext is SettingsViewModel model)
                {
                    // The flag is set only after the service has confirmed the registration.
                    model.EnableCollection = true;
                }

                MessageBox.Show(
                    ResourceText("Ui_Verification_email_sent"),
                    ResourceText("Ui_Collection_registration"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                CollectionRegistrationEmailTextBox.Clear();
                CollectionRegistrationPanel.Visibility = Visibility.Collapsed;
                ShowCollectionRegistrationButton.Visibility = Visibility.Visible;
            }
            catch (HttpRequestException ex) when (ex.StatusCode is null)
            {
                // A missing StatusCode means no HTTP response arrived, for example when the
                // connection could not be made.
                ShowRegistrationInternetRequired();
            }
            catch (TaskCanceledException)
            {
                // This is the exception the client's 30-second timeout produces.
                ShowRegistrationInternetRequired();
            }
            catch (Exception ex)
            {
                // Localized details are used when a model is available; otherwise the raw
                // exception message is shown.
                string details = DataContext is SettingsViewModel model
                    ? model.Services.Localization.ErrorDetails(ex)
                    : ex.Message;
                MessageBox.Show(
                    $"{ResourceText("Ui_Collection_registration_failed")}\n\n{details}",
                    ResourceText("Ui_Collection_registration"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SubmitCollectionRegistrationButton.SetResourceReference(ContentControl.ContentProperty, "Ui_Register_for_Collection");
                SubmitCollectionRegistrationButton.IsEnabled = true;
                CollectionRegistrationEmailTextBox.IsEnabled = true;
            }
        }

        private static void ShowRegistrationInternetRequired()
        {
            MessageBox.Show(
                ResourceText("Ui_Internet_connection_required_for_registration"),
                ResourceText("Ui_Collection_registration"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Falls back to the key itself when the resource is missing or not a string, so a message
        /// is never empty.
        /// </summary>
        private static string ResourceText(string key)
            => Application.Current.TryFindResource(key) as string ?? key;

        private void UpdateLicensePanels(SettingsViewModel model)
        {
            // Exactly one of the two panels is visible at any time.
            ActiveLicensePanel.Visibility = model.HasActiveLicense ? Visibility.Visible : Visibility.Collapsed;
            FreeLicensePanel.Visibility = model.HasActiveLicense ? Visibility.Collapsed : Visibility.Visible;
        }

        private string? SelectCustomerCsvFile()
        {
            // The cast relies on this method being reached only through the delegate, which is
            // installed only when DataContext is a SettingsViewModel.
            OpenFileDialog dialog = new()
            {
                Title = ((SettingsViewModel)DataContext).Services.Localization.Text("Import customers"),
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv",
                CheckFileExists = true,
                Multiselect = false
            };

            // Cancelling returns null to the view model.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private string? SelectProductCsvFile()
        {
            OpenFileDialog dialog = new()
            {
                Title = ((SettingsViewModel)DataContext).Services.Localization.Text("Import products"),
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv",
                CheckFileExists = true,
                Multiselect = false
            };

            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private void ChoosePdfForXmlExtraction_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not SettingsViewModel model)
            {
                return;
            }

            LocalizationService localization = model.Services.Localization;
            OpenFileDialog openDialog = new()
            {
                Title = localization.Text("Choose ZUGFeRD / Factur-X PDF files"),
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                DefaultExt = ".pdf",
                CheckFileExists = true,
                Multiselect = true
            };

            // Returns quietly if the user cancels or selects nothing; the folder is asked for only
            // after the files.
            if (openDialog.ShowDialog() != true || openDialog.FileNames.Length == 0)
            {
                return;
            }

            OpenFolderDialog folderDialog = new()
            {
                Title = localization.Text("Select folder for extracted XML files"),
                Multiselect = false
            };

            if (folderDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(folderDialog.FolderName))
            {
                return;
            }

            // Each PDF is processed on its own: a failure is recorded and the loop goes on with
            // the next file.
            int extracted = 0;
            List<string> failures = [];
            foreach (string pdfPath in openDialog.FileNames)
            {
                try
                {
                    // Picking a name per file lets two PDFs with the same base name become "a.xml"
                    // and "a_1.xml", provided the first extraction created its file before the
                    // second name is chosen.
                    string xmlPath = UniquePath(folderDialog.FolderName, Path.GetFileNameWithoutExtension(pdfPath) + ".xml");
                    EmbeddedXmlExtractor.ExtractToFile(pdfPath, xmlPath);
                    extracted++;
                }
                catch (Exception ex)
                {
                    failures.Add(Path.GetFileName(pdfPath) + ": " + localization.ErrorDetails(ex));
                }
            }

            // The summary counts are written here in German or English directly, not looked up
            // through Text.
            string message = localization.IsGerman
                ? $"XML-Dateien extrahiert: {extracted}\nFehlgeschlagene PDFs: {failures.Count}"
                : $"Extracted XML files: {extracted}\nFailed PDFs: {failures.Count}";

            if (failures.Count > 0)
            {
                // Lists at most five failures. With 8 failures, five lines are shown followed by
                // "… and 3 more."
                string details = string.Join("\n", failures.Take(5));
                if (failures.Count > 5)
                {
                    details += localization.IsGerman
                        ? $"\n… und {failures.Count - 5} weitere."
                        : $"\n… and {failures.Count - 5} more.";
                }
                message += "\n\n" + details;
            }

            // Uses the warning icon as soon as any PDF failed.
            MessageBox.Show(message, localization.Text("XML extraction"), MessageBoxButton.OK, failures.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private static string UniquePath(string folder, string fileName)
        {
            // Creates the target folder if it does not exist, so the existence checks below look
            // in a real folder.
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, fileName);
            if (!File.Exists(path))
            {
                return path;
            }

            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            // The counter starts at 1 and rises until a name is free. If "inv.xml" and "inv_1.xml"
            // both exist, the result is "inv_2.xml".
            int i = 1;
            while (true)
            {
                path = Path.Combine(folder, $"{baseName}_{i}{extension}");
                if (!File.Exists(path))
                {
                    return path;
                }
                i++;
            }
        }

        private void ShowImportResult(string message, bool isError)
        {
            // An error result is shown with the warning icon, not the error icon.
            MessageBox.Show(
                message,
                ((SettingsViewModel)DataContext).Services.Localization.Text("Data import"),
                MessageBoxButton.OK,
                isError ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}
