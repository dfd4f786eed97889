using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GalbeRa.Deploy.Modules.Sites.Views;

/// <summary>CodeBehind de la base du site : le mot de passe sans liaison, et le fichier de géolocalisation à envoyer.</summary>
public partial class SiteDatabaseView : UserControl
{
    public SiteDatabaseView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so every change is copied into the model.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SiteDatabaseViewModel vm)
        {
            vm.Password = PasswordBox.Password;
        }
    }

    /// <summary>
    /// async void event handler: an exception from the send is not caught here.
    /// </summary>
    private async void OnSendGeolocation(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SiteDatabaseViewModel vm)
        {
            return;
        }

        var dialog = new OpenFileDialog { Filter = Strings.Geo_Filter };
        // ShowDialog returns a nullable bool, and only true sends; a cancel sends nothing.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            await vm.SendGeolocationAsync(dialog.FileName);
        }
    }
}
