/*
 * Connects an ArchiveViewModel to WPF dialogs when the view's DataContext becomes one.
 * Confirmation and errors use message boxes, and the XML target comes from a save dialog. The
 * stored PDF opens in a modal preview window. Each dialog is owned by the window that hosts this
 * control. Any other DataContext is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using ZugferdApp.App.ViewModels;

namespace ZugferdApp.App.Views;

/// <summary>Wires the view model's ways back to the user: confirmation, errors, where to save the XML
/// and the preview of the stored PDF.</summary>
public partial class ArchiveView : UserControl
{
    public ArchiveView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not ArchiveViewModel viewModel) return;

            // Only OK counts as confirmed; Cancel or closing the box returns false.
            viewModel.Confirm = message =>
                MessageBox.Show(Window.GetWindow(this), message,
                    "ZUGFeRDig", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;

            viewModel.ReportError = message =>
                MessageBox.Show(Window.GetWindow(this), message,
                    "ZUGFeRDig", MessageBoxButton.OK, MessageBoxImage.Warning);

            viewModel.AskWhereToSave = suggestedName =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = suggestedName,
                    DefaultExt = ".xml",
                    Filter = "XML (*.xml)|*.xml",
                    OverwritePrompt = true,
                };
                // Returns null on cancel, which makes the view model skip writing the file.
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
            };

            viewModel.ShowPreview = (pdf, name, caption) =>
                new PdfPreviewWindow(pdf, name, caption) { Owner = Window.GetWindow(this) }.ShowDialog();
        };
    }
}
