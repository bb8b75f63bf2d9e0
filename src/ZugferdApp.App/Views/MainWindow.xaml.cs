using System.Windows;

namespace ZugferdApp.App.Views;

/// <summary>The section list and the current section, shown through the DataTemplates of the window.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Everything shown comes from the DataContext through the window's DataTemplates.
    /// </summary>
    public MainWindow() => InitializeComponent();
}
