/*
 * Starts the WPF application. Unhandled dispatcher exceptions are shown in a message box and
 * marked handled. The theme, modules and shell are then built, the saved theme applied, each
 * module's view dictionary merged into the application resources, and the shell window shown and
 * started. Existing .msi paths passed as arguments are finally handed to the publishing page.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Modules.Catalog;
using GalbeRa.Deploy.Modules.Home;
using GalbeRa.Deploy.Modules.Publishing;
using GalbeRa.Deploy.Modules.Sites;
using GalbeRa.Deploy.Providers.Environments;
using GalbeRa.Deploy.Providers.KeyStores;
using GalbeRa.Deploy.Providers.Transports;
using GalbeRa.Deploy.Shell;
using GalbeRa.Deploy.UI.Theming;

namespace GalbeRa.Deploy.App;

/// <summary>Point d'entrée : compose l'hôte, les modules et affiche la fenêtre principale.</summary>
public partial class App : Application
{
    /// <summary>Fichiers <c>.msi</c> reçus en argument (ouverture avec l'app) : ouverture directe de la publication.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUnhandledException;
        base.OnStartup(e);

        var theme = new ThemeManager(Resources, Dispatcher);
        Exit += (_, _) => theme.Dispose();

        var composition = Composition.Create(theme);
        var settings = composition.Settings.Load();
        theme.Apply(settings.Theme);

        foreach (var module in composition.Modules)
        {
            if (module.Views is { } uri)
            {
                Resources.MergedDictionaries.Add(new ResourceDictionary { Source = uri });
            }
        }

        var window = new ShellWindow { DataContext = composition.Shell };
        MainWindow = window;
        window.Show();
        composition.Shell.StartAsync(settings.CheckUpdatesAtStartup);

        // Keeps only arguments that end in .msi, in any letter case, and exist on disk: "a.MSI"
        // present is kept, while "b.txt" or a missing file is dropped.
        var msis = e.Args.Where(arg => arg.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) && File.Exists(arg)).ToArray();
        if (msis.Length > 0 && composition.Shell.Navigate("publish")
            && composition.Shell.CurrentPage is PublishingViewModel publishing)
        {
            _ = publishing.AddFilesAsync(msis);
        }
    }

    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(e.Exception.Message, Strings.Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message.
        e.Handled = true;
    }
}
