using System.Windows;
using System.Windows.Controls;

namespace GalbeRa.Deploy.Modules.Sites.Views;

/// <summary>CodeBehind de l'onglet Serveur du détail d'un site.
/// Seul geste UI : copier la commande du serveur au Clipboard WPF.</summary>
public partial class SiteServerView : UserControl
{
    public SiteServerView()
    {
        InitializeComponent();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Nothing is copied while there is no command, and Copied runs only after the clipboard
        // write returns.
        if (DataContext is SiteServerViewModel vm && vm.RootCommand is not null)
        {
            Clipboard.SetText(vm.RootCommand);
            vm.Copied();
        }
    }
}
