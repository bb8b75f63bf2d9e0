/*
 * Connects an InvoiceViewModel to WPF dialogs when it becomes the DataContext. Confirmation uses
 * OK/Cancel question boxes, and errors use warning boxes. A modal window previews the PDF. Two
 * save prompts, one for the PDF and one for the XRechnung XML, share the SaveAs helper.
 */
using System.Windows;
using System.Windows.Controls;
using ZugferdApp.App.ViewModels;

namespace ZugferdApp.App.Views;

/// <summary>Wires the view model's ways back to the user: confirmation, errors, where to save the PDF
/// and the XRechnung XML, and the preview.</summary>
public partial class InvoiceView : UserControl
{
    public InvoiceView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not InvoiceViewModel viewModel) return;

            viewModel.Confirm = message =>
                MessageBox.Show(Window.GetWindow(this), message,
                    "ZUGFeRDig", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;

            viewModel.ReportError = message =>
                MessageBox.Show(Window.GetWindow(this), message,
                    "ZUGFeRDig", MessageBoxButton.OK, MessageBoxImage.Warning);

            // The two save prompts differ only in default extension and file filter.
            viewModel.AskWhereToSave = name => SaveAs(name, ".pdf", "PDF document (*.pdf)|*.pdf");
            viewModel.AskWhereToSaveXRechnung = name => SaveAs(name, ".xml", "XRechnung XML (*.xml)|*.xml");

            viewModel.ShowPreview = (pdf, name, caption) =>
                new PdfPreviewWindow(pdf, name, caption) { Owner = Window.GetWindow(this) }.ShowDialog();
        };
    }

    /// <summary>
    /// Returns the chosen path, or null when cancelled; OverwritePrompt makes the user confirm
    /// replacing an existing file.
    /// </summary>
    private string? SaveAs(string suggestedName, string extension, string filter)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = suggestedName,
            DefaultExt = extension,
            Filter = filter,
            OverwritePrompt = true,
        };
        return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
    }
}
