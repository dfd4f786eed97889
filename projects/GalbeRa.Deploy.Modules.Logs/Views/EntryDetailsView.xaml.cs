using System.Windows;
using System.Windows.Controls;

namespace GalbeRa.Deploy.Modules.Logs.Views;

/// <summary>Modale de détail d'une entrée.</summary>
public partial class EntryDetailsView : UserControl
{
    public EntryDetailsView()
    {
        InitializeComponent();
    }

    /// <summary>Bouton « Copier » : le détail entier sur le presse-papiers.</summary>
    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (DataContext is EntryDetailsViewModel page)
        {
            // The clipboard can be held by another process and SetText then throws; the copy is
            // skipped silently.
            try { Clipboard.SetText(page.Row.CopyText); }
            catch (System.Runtime.InteropServices.COMException) { }
        }
    }
}
