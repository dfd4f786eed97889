using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace GalbeRa.Deploy.Modules.Sites.Views;

/// <summary>CodeBehind de l'onglet Opération du détail d'un site.
/// Seul geste UI : le sélecteur de répertoire du dépôt de mise à jour, branché sur le VM.</summary>
public partial class SiteOperationView : UserControl
{
    public SiteOperationView()
    {
        InitializeComponent();
    }

    private void OnChooseRepository(object sender, RoutedEventArgs e)
    {
        // Without the expected view model the click does nothing.
        if (DataContext is not SiteOperationViewModel vm)
        {
            return;
        }

        var dialog = new OpenFolderDialog { Title = Strings.Update_ChooseTitle };
        // Only a folder that still exists seeds the dialog; otherwise it opens at its own default
        // location.
        if (Directory.Exists(vm.Site.CodeUpdate.Repository))
        {
            dialog.InitialDirectory = vm.Site.CodeUpdate.Repository;
        }

        // Cancelling or closing leaves the current repository unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            vm.ChooseRepository(dialog.FolderName);
        }
    }
}
