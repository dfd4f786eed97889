using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

namespace GalbeRa.Deploy.Modules.Settings.Views;

/// <summary>
/// Page de réglages « Log » : dossier d'archives, export du journal en .zip
/// et ouverture du dossier d'archives.
/// </summary>
public partial class LogSettingsView : UserControl
{
    /// <summary>
    /// Format du nom d'export ; <c>{0}</c> = horodatage local au moment du clic.
    /// </summary>
    private static readonly CompositeFormat ExportNameFormat =
        CompositeFormat.Parse(Strings.Log_ExportName);

    /// <summary>Constructeur InitializeComponent XAML.</summary>
    public LogSettingsView() => InitializeComponent();

    /// <summary>VM liée (DataContext).</summary>
    private SettingsViewModel? Page => DataContext as SettingsViewModel;

    /// <summary>
    /// Ouvre le sélecteur système de dossier et transmet le dossier choisi
    /// à la VM.
    /// </summary>
    private void OnChooseFolder(object sender, RoutedEventArgs e)
    {
        SettingsViewModel? page = Page;
        // Without a bound SettingsViewModel the click does nothing.
        if (page is null)
        {
            return;
        }

        OpenFolderDialog dialog = new();
        dialog.Title = Strings.Log_ChooseTitle;

        // The start folder is only set when it exists; otherwise the dialog picks its own starting
        // place.
        if (Directory.Exists(page.ArchiveFolderShown))
        {
            dialog.InitialDirectory = page.ArchiveFolderShown;
        }

        // ShowDialog returns bool?, so only an explicit true (confirmed) passes the choice on;
        // cancel or null changes nothing.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            page.ChooseArchiveFolder(dialog.FolderName);
        }
    }

    /// <summary>
    /// Sélecteur du .zip d'export ; la VM exécute l'export vers le fichier
    /// choisi (la boîte de dialogue reste ici).
    /// </summary>
    private void OnExport(object sender, RoutedEventArgs e)
    {
        SettingsViewModel? page = Page;
        if (page is null)
        {
            return;
        }

        SaveFileDialog dialog = new()
        {
            Title = Strings.Log_ExportTitle,
            FileName = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                ExportNameFormat,
                DateTime.Now) + ".zip",
            Filter = "ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            page.ExportLog(dialog.FileName);
        }
    }

    /// <summary>
    /// Ouvre le dossier d'archives dans l'Explorateur, créé au besoin.
    /// </summary>
    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        if (Page is SettingsViewModel page)
        {
            // Creating the folder first means Explorer opens an existing folder; the call does
            // nothing if the folder already exists.
            Directory.CreateDirectory(page.ArchiveFolderShown);
            // Quoting the path keeps a folder name containing spaces as one Explorer argument.
            Process.Start(new ProcessStartInfo(
                "explorer.exe",
                "\"" + page.ArchiveFolderShown + "\"")
            { UseShellExecute = true });
        }
    }
}
