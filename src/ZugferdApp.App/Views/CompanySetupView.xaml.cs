/*
 * Connects a CompanySetupViewModel to WPF dialogs when it becomes the DataContext. A file dialog
 * uses the filter the view model passes, and a warning box reports failures.
 */
using System.Windows;
using System.Windows.Controls;
using ZugferdApp.App.ViewModels;

namespace ZugferdApp.App.Views;

/// <summary>Wires the view model's ways back to the user: choosing the logo file and reporting a failure.</summary>
public partial class CompanySetupView : UserControl
{
    public CompanySetupView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not CompanySetupViewModel viewModel) return;

            viewModel.BrowseForFile = filter =>
            {
                // CheckFileExists lets the user pick only an existing file; cancelling returns
                // null.
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, CheckFileExists = true };
                return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
            };

            viewModel.ReportError = message =>
                MessageBox.Show(Window.GetWindow(this), message,
                    "ZUGFeRDig", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
    }
}
