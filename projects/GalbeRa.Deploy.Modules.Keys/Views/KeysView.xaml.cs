using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace GalbeRa.Deploy.Modules.Keys.Views;

/// <summary>
/// Page « Gestion des clés d’authentification ».
/// </summary>
public partial class KeysView : UserControl
{
    public KeysView()
    {
        InitializeComponent();
    }

    /// <summary>ViewModel de niveau page.</summary>
    private KeysViewModel? Page => DataContext as KeysViewModel;

    // ===============================================================
    // Kebab : ouvre le menu contextuel du bouton sous celui-ci.
    // ===============================================================
    private void OnKebabClick(object sender, RoutedEventArgs e)
    {
        // The DataContext is copied because a ContextMenu sits outside the visual tree and does
        // not inherit it from the button.
        if (sender is not Button kebab || kebab.ContextMenu is null) { return; }
        kebab.ContextMenu.PlacementTarget = kebab;
        kebab.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        kebab.ContextMenu.DataContext = kebab.DataContext;
        kebab.ContextMenu.IsOpen = true;
    }

    /// <summary>"Afficher" déclenché par un double-clic sur la ligne.</summary>
    private void OnRowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click is handled. A single click still reaches the row.
        if (e.ClickCount == 2)
        {
            if (sender is System.Windows.FrameworkElement frameworkElement && frameworkElement.DataContext is KeyRowViewModel row && Page is { } vmKeys)
            {
                vmKeys.ViewCommand.Execute(row);
                e.Handled = true;
            }
        }
    }

    /// <summary>Copie le bloc OpenSSH de la clé publique dans le presse-papiers.</summary>
    private void OnCopyPublic(object sender, RoutedEventArgs e)
    {
        // The pattern skips a null key, since Clipboard.SetText rejects null.
        if (sender is System.Windows.FrameworkElement frameworkElement && frameworkElement.DataContext is KeyRowViewModel row && Page?.PublicKeyOf(row) is { } key)
        {
            Clipboard.SetText(key);
        }
    }

    /// <summary>Exporte le bloc OpenSSH de la clé publique dans un fichier .pub.</summary>
    private void OnExportPublic(object sender, RoutedEventArgs e)
    {
        if (!(sender is System.Windows.FrameworkElement frameworkElement && frameworkElement.DataContext is KeyRowViewModel row)) { return; }
        if (Page is not { } page) { return; }

        SaveFileDialog dlg = new()
        {
            FileName = row.Name + ".pub",
            Filter = Strings.Export_Filter,
            AddExtension = true,
            DefaultExt = ".pub",
        };

        // ShowDialog returns bool?. Only true (a file chosen) exports; cancel gives false or null.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
        {
            page.Export(row, dlg.FileName);
        }
    }
}
