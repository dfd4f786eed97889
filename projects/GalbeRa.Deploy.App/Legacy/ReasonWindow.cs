/*
 * Modal dialog that shows a question and collects a free-text reason. It reports a true dialog
 * result only when that reason is not blank, and Reason then exposes what was typed.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalbeRa.Deploy.App.Legacy;

public sealed class ReasonWindow : Window
{
    private readonly TextBox _reason = new() { Margin = new Thickness(0, 8, 0, 12), MinWidth = 420 };
    public ReasonWindow(string question)
    {
        Title = "Retirer une version";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var remove = new Button { Content = "Retirer", IsDefault = true, MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
        // Setting DialogResult closes a dialog opened with ShowDialog, so a blank or
        // whitespace-only reason ends it with false, the same outcome as Annuler.
        remove.Click += (_, _) => DialogResult = !string.IsNullOrWhiteSpace(_reason.Text);
        var cancel = new Button { Content = "Annuler", IsCancel = true, MinWidth = 100 };
        Content = new StackPanel { Margin = new Thickness(16), MaxWidth = 520, Children = { new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap }, _reason,
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { remove, cancel } } } };
        // Focus is requested on Loaded, so typing can start at once.
        Loaded += (_, _) => _reason.Focus();
    }

    /// <summary>
    /// Returns the text exactly as typed, untrimmed.
    /// </summary>
    public string Reason => _reason.Text;
}
