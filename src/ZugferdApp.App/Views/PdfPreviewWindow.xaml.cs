using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ZugferdApp.App.Services;
using ZugferdApp.Data;

namespace ZugferdApp.App.Views;

/// <summary>
/// Opens an already-rendered PDF in WebView2 (Edge's PDF viewer). The viewer is a disposable cache:
/// the browser needs a real file to navigate to, so the bytes go to <see cref="PreviewFiles"/> and the
/// WebView2 user-data folder lives with the rest of the app's data. The invoice stream is untouched
/// either way — only <see cref="SaveCopy"/> writes anywhere the user chose.
/// </summary>
public partial class PdfPreviewWindow : Window
{
    private readonly byte[] _pdf;
    private readonly string _path;
    private readonly string _name;

    public PdfPreviewWindow(byte[] pdf, string name, string caption)
    {
        InitializeComponent();
        _pdf = pdf;
        _name = name;
        _path = PreviewFiles.Write(pdf, name);

        Caption.Text = caption;
        Title = "Preview — " + name;

        Loaded += async (_, _) => await ShowAsync();
    }

    private async Task ShowAsync()
    {
        try
        {
            // A null browser folder selects the installed WebView2 runtime, and user data goes to
            // AppPaths.WebViewFolder.
            var environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewFolder);
            await Viewer.EnsureCoreWebView2Async(environment);

            var settings = Viewer.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreHostObjectsAllowed = false;

            // A PDF's own links are "new window" requests; refusing them keeps a borrowed
            // invoice from navigating the viewer away from the page it was handed.
            Viewer.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;

            Viewer.CoreWebView2.Navigate(new Uri(_path).AbsoluteUri);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or IOException or UnauthorizedAccessException)
        {
            // Only a missing runtime or a file-system failure is caught here. The preview file was
            // already written in the constructor, so opening it externally still works.
            ShowFallback(ex.Message);
        }
    }

    private void ShowFallback(string reason)
    {
        Viewer.Visibility = Visibility.Collapsed;
        Fallback.Visibility = Visibility.Visible;
        FallbackDetail.Text = reason + "\n\nThe invoice itself is fine — it can be opened in whatever you normally use for PDFs.";
    }

    private void OpenExternally(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the path to the shell, so the .pdf opens in its associated
            // program instead of being started as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, LocalizationService.Active?.Text(ex.Message) ?? ex.Message,
                "ZUGFeRDig", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveCopy(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = _name + ".pdf",
            DefaultExt = ".pdf",
            Filter = "ZUGFeRD invoice (*.pdf)|*.pdf",
            OverwritePrompt = true,
        };
        // ShowDialog returns null or false on cancel, and both leave without writing.
        if (dialog.ShowDialog(this) != true) return;

        // The copy is written from the bytes held in memory, not from the preview file.
        try { File.WriteAllBytes(dialog.FileName, _pdf); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, LocalizationService.Active?.Text(ex.Message) ?? ex.Message,
                "ZUGFeRDig", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
}
