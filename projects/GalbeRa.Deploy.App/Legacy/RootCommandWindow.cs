/*
 * Modal dialog that displays a given command in a read-only monospace box, lets the user copy it
 * to the clipboard and closes with a true result when Terminé is pressed. The command string is
 * only shown and copied; nothing here runs it or checks what it printed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalbeRa.Deploy.App.Legacy;

public sealed class RootCommandWindow : Window
{
    public RootCommandWindow(string command)
    {
        Title = "Commande root à lancer sur le serveur";
        Width = 760;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        // A read-only TextBox still lets the user select the text by hand; wrapping keeps long
        // commands inside the fixed 760 width.
        var commandBox = new TextBox { Text = command, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Cascadia Mono, Consolas"), Margin = new Thickness(0, 8, 0, 12) };
        var copy = new Button { Content = "Copier", Margin = new Thickness(0, 0, 8, 0), MinWidth = 100 };
        // Copies the command argument itself, which matches the box since the box cannot be
        // edited.
        copy.Click += (_, _) => Clipboard.SetText(command);
        var done = new Button { Content = "Terminé", IsDefault = true, MinWidth = 100 };
        // Only this button sets a result; closing the window any other way makes ShowDialog return
        // false.
        done.Click += (_, _) => DialogResult = true;

        Content = new StackPanel { Margin = new Thickness(16), Children = {
            new TextBlock { Text = "Collez cette commande dans une session root sur le serveur. Elle vérifie le SHA-256 du script avant de le lancer, puis l'installe dans /usr/local/sbin avec la règle sudo du compte deploy : les fois suivantes se feront seules. Cliquez sur « Terminé » quand elle a affiché « Terminé. ».", TextWrapping = TextWrapping.Wrap },
            commandBox,
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { copy, done } } } };
    }
}
