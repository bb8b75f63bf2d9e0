/*
 * Connects a QuotationsViewModel, when it becomes the data context, to message boxes, a save
 * dialog and a modal PDF preview owned by the hosting window. It also makes the grid's product
 * combo box open on load and, on selection, push the choice to the view model and commit the edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ZugferdApp.App.ViewModels;

namespace ZugferdApp.App.Views;

/// <summary>Wires the view model's four ways back to the user:
/// asking for confirmation, asking where the PDF should go, showing a preview, and reporting a failure.</summary>
public partial class QuotationsView : UserControl
{
    public QuotationsView()
    {
        InitializeComponent();

        // Runs on every data context change, so each new QuotationsViewModel gets its callbacks;
        // any other data context is skipped.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not QuotationsViewModel viewModel) return;

            viewModel.Confirm = message =>
                MessageBox.Show(Window.GetWindow(this), message,
                    "ZUGFeRDig", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;

            viewModel.ReportError = message =>
                MessageBox.Show(Window.GetWindow(this), message,
                    "ZUGFeRDig", MessageBoxButton.OK, MessageBoxImage.Warning);

            viewModel.AskWhereToSave = SaveAs;

            // ShowDialog blocks until the preview closes, so the view model continues only after
            // the user is done with it.
            viewModel.ShowPreview = (pdf, name, caption) =>
                new PdfPreviewWindow(pdf, name, caption) { Owner = Window.GetWindow(this) }.ShowDialog();
        };
    }

    private string? SaveAs(string suggestedName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save quotation",
            FileName = suggestedName,
            DefaultExt = ".pdf",
            Filter = "PDF document (*.pdf)|*.pdf",
            OverwritePrompt = true,
        };
        // Null means the dialog was cancelled.
        return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
    }

    private void ProductComboBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox comboBox) return;

        // Posted to the dispatcher at Input priority rather than run at once, so focusing and
        // opening happen after this Loaded handler returns.
        comboBox.Dispatcher.BeginInvoke(new Action(() =>
        {
            comboBox.Focus();
            comboBox.IsDropDownOpen = true;
        }), DispatcherPriority.Input);
    }

    private void ProductComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { SelectedItem: not null } comboBox) return;

        // Pushes the selection to the view model now instead of waiting for the binding's own
        // update trigger.
        comboBox.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();

        // Commit the grid edit so the view model recalculates the line.
        var grid = FindParent<DataGrid>(comboBox);
        grid?.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        // The cell is committed first, then the row, so editing ends and the whole row is written
        // back.
        grid?.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
    }

    /// <summary>The nearest ancestor of the given type in the visual tree.</summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (var parent = System.Windows.Media.VisualTreeHelper.GetParent(child); parent is not null; parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
        {
            if (parent is T match) return match;
        }
        return null;
    }
}
