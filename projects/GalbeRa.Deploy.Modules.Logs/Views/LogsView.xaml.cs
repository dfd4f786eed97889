using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace GalbeRa.Deploy.Modules.Logs.Views;

/// <summary>
/// Journal des packagings : code-behind léger — le menu kebab et l'export CSV
/// vivent ici (code du conteneur, dépendances Win32) ; le reste passe par le
/// ViewModel.
/// </summary>
public partial class LogsView : UserControl
{
    public LogsView()
    {
        InitializeComponent();
    }

    private LogsViewModel? Page => DataContext as LogsViewModel;

    /// <summary>Kebab : menu contextuel ancré sous le bouton (« Voir les détails »).</summary>
    private void OnKebabClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // A ContextMenu sits outside the visual tree and does not inherit the row's
            // DataContext, so it is handed over here for the menu items to bind to the row.
            menu.DataContext = button.DataContext;
            menu.IsOpen = true;
        }
    }

    /// <summary>Double-clic sur une entrée — même détail que le kebab.</summary>
    private void OnRowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the second press of a double-click opens the detail; single clicks pass through
        // unhandled.
        if (e.ClickCount == 2
            && sender is FrameworkElement element
            && element.DataContext is EntryRowViewModel row
            && Page is { } page)
        {
            page.ViewDetailCommand.Execute(row);
            e.Handled = true;
        }
    }

    /// <summary>Copie le texte de l'entrée sur le presse-papiers.</summary>
    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element
            && element.DataContext is EntryRowViewModel row
            && Page is { } page)
        {
            try
            {
                Clipboard.SetText(row.CopyText);
                // Reached only if SetText did not throw, so the confirmation never reports a
                // failed copy.
                page.Copied();
            }
            catch (System.Runtime.InteropServices.COMException) { }
        }
    }

    /// <summary>Exporter (CSV) : la boîte de dialogue ici, l'écriture côté ViewModel.</summary>
    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (Page is not { } page)
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = Strings.Export_Title,
            Filter = Strings.Export_Filter,
            DefaultExt = ".csv",
            FileName = LogsViewModel.ExportFileName(),
            AddExtension = true,
            OverwritePrompt = true,
        };
        // ShowDialog returns bool?; cancelling gives false or null, and nothing is written.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            page.Export(dialog.FileName);
        }
    }
}
