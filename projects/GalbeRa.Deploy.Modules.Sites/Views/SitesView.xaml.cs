using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalbeRa.Deploy.Modules.Sites.Views;

/// <summary>CodeBehind de l'onglet Dashboard, centralisé ici : l'ouverture du ContextMenu du kebab
/// et l'ouverture du détail au double-clic de ligne sont des gestes purement UI.</summary>
public partial class SitesView : UserControl
{
    public SitesView()
    {
        InitializeComponent();
    }

    /// <summary>Ouvre le ContextMenu du kebab sous le Button : chaque MenuItem lit la ligne
    /// du DataContext du Button.</summary>
    private void OnKebabClick(object sender, RoutedEventArgs e)
    {
        // A Button without a ContextMenu opens nothing.
        if (sender is not Button { ContextMenu: { } menu } button)
        {
            return;
        }

        menu.PlacementTarget = button;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // A ContextMenu sits outside the visual tree and does not inherit the Button's
        // DataContext; copying it lets each MenuItem bind to this row.
        menu.DataContext = button.DataContext;
        menu.IsOpen = true;
    }

    /// <summary>Double-clic sur une ligne ouvre son détail via EditCommand.</summary>
    private void OnRowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // ClickCount reaches 2 on the second press of a double-click.
        if (e.ClickCount == 2
            && sender is FrameworkElement { DataContext: SiteRowViewModel row }
            && DataContext is SitesViewModel vm)
        {
            vm.EditCommand.Execute(row);
            // Marking the press handled keeps it from travelling further up the tree.
            e.Handled = true;
        }
    }
}
