using System.Windows;

namespace GalbeRa.Backup.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The window's content and bindings come from the XAML that InitializeComponent loads.
    /// </summary>
    public MainWindow() => InitializeComponent();
}
