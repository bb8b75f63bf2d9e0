/*
 * Gives each ProductsViewModel set as data context a confirmation callback, shown as an OK/Cancel
 * warning box.
 */
using System.Windows;
using System.Windows.Controls;
using ZugferdApp.App.Services;
using ZugferdApp.App.ViewModels;

namespace ZugferdApp.App.Views;

/// <summary>Wires the view model's way back to the user:
/// asking for confirmation.</summary>
public partial class ProductsView : UserControl
{
    public ProductsView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not ProductsViewModel viewModel) return;

            // True only on OK; the message is translated when a localization service is active,
            // else shown as is.
            viewModel.Confirm = message =>
                MessageBox.Show(Window.GetWindow(this), LocalizationService.Active?.Text(message) ?? message,
                    "ZUGFeRDig", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        };
    }
}
