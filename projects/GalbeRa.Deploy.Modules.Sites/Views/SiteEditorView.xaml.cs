using System.Windows;
using System.Windows.Controls;

namespace GalbeRa.Deploy.Modules.Sites.Views;

/// <summary>CodeBehind de l'éditeur de site : le jeton saisi passe du PasswordBox au VM sans liaison.</summary>
public partial class SiteEditorView : UserControl
{
    public SiteEditorView()
    {
        InitializeComponent();
    }

    private void OnSaveToken(object sender, RoutedEventArgs e)
    {
        if (DataContext is SiteEditorViewModel vm)
        {
            // The box is cleared right after the token is handed over, so the typed value does not
            // stay in the control.
            vm.SaveToken(TokenBox.Password);
            TokenBox.Clear();
        }
    }
}
