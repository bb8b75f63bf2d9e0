/*
 * Gives a CustomersViewModel its Confirm callback when it becomes the DataContext: a warning
 * OK/Cancel box owned by the host window, where only OK counts as yes.
 */
using System.Windows;
using System.Windows.Controls;
using ZugferdApp.App.ViewModels;

namespace ZugferdApp.App.Views;

/// <summary>Wires the view model's way back to the user: asking for confirmation.</summary>
public partial class CustomersView : UserControl
{
    public CustomersView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not CustomersViewModel viewModel) return;

            viewModel.Confirm = message =>
                MessageBox.Show(Window.GetWindow(this), message,
                    "ZUGFeRDig", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        };
    }
}
