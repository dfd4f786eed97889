/*
 * Code-behind for the key editor view. The browse handler fills the bound editor's ImportPath from
 * a file dialog, and the copy handler copies a non-empty public key to the clipboard.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GalbeRa.Deploy.Modules.Keys.Views;

public partial class KeyEditorView : UserControl
{
    public KeyEditorView() => InitializeComponent();

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KeyEditorViewModel vm)
        {
            return;
        }

        // The dialog starts in the .ssh folder under the user's profile and uses the localized
        // import filter.
        var dialog = new OpenFileDialog
        {
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"),
            Filter = Strings.Import_Filter,
        };

        // The dialog is owned by this view's window. ImportPath changes only when the dialog
        // returns true, so cancelling keeps the previous path.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            vm.ImportPath = dialog.FileName;
        }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (DataContext is KeyEditorViewModel vm && !string.IsNullOrEmpty(vm.PublicKey))
        {
            Clipboard.SetText(vm.PublicKey);
        }
    }
}
