using System.Windows;
using System.Windows.Controls;

namespace GalbeRa.Deploy.Modules.Catalog.Views;

/// <summary>Code-behind du catalogue : seule la copie de l'adresse fixe passe par le presse-papiers WPF.</summary>
public partial class CatalogView : UserControl
{
    public CatalogView()
    {
        InitializeComponent();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (DataContext is CatalogViewModel { Selected: { } row } page)
        {
            // If another process holds the clipboard, SetText throws COMException. The copy is
            // then dropped without notice and Copied is not reported.
            try
            {
                Clipboard.SetText(row.DownloadUrl);
                page.Copied(row);
            }
            catch (System.Runtime.InteropServices.COMException) { }
        }
    }
}
