/*
 * Code-behind for the key details view. Its copy handler puts the bound view model's public key on
 * the clipboard, and does nothing when the key is empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalbeRa.Deploy.Modules.Keys.Views;

public partial class KeyDetailsView : UserControl
{
    public KeyDetailsView() => InitializeComponent();

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (DataContext is KeyDetailsViewModel vm && !string.IsNullOrEmpty(vm.PublicKey))
        {
            Clipboard.SetText(vm.PublicKey);
        }
    }
}
