using System.Windows;
using System.Windows.Input;

using CommunityToolkit.Mvvm.Input;

using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Shell;

/// <summary>
/// The product frame: a thin caption bar carrying the suite search, a rail of squircle buttons
/// on the left, and a routed zone on the right.
/// </summary>
public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();

        // The drop shadow is the frame, so it must follow the state, not preserve the size.
        StateChanged += (_, _) => UpdateFrame();

        InputBindings.Add(new KeyBinding(
            new RelayCommand(FocusSearch),
            Key.E,
            ModifierKeys.Control));

        // Escape closes the boxes above the page rather than the page itself.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Preview runs before the focused control sees the key. The key is marked handled only
        // when the host actually cancelled a box, so with nothing open Escape still reaches the
        // page.
        if (e.Key == Key.Escape && DataContext is ShellViewModel shell && shell.Host.CancelTop())
        {
            e.Handled = true;
        }
    }

    /// <summary>The dismissal of a box above the page lands here, whatever the dialog.</summary>
    private void OnCloseDialog(object sender, RoutedEventArgs e)
    {
        // A sender whose DataContext is not a hosted dialog is ignored.
        if (sender is FrameworkElement { DataContext: IHostedDialog dialog })
        {
            dialog.Cancel();
        }
    }

    private void FocusSearch()
    {
        SuiteSearch.Focus();
        // Selecting the existing query lets typing replace it at once.
        SuiteSearch.SelectAll();
    }

    private void UpdateFrame()
    {
        var maximized = WindowState == WindowState.Maximized;
        var resize = SystemParameters.WindowResizeBorderThickness;

        // Maximized, the window overhangs the screen by its resize border: the frame's border is
        // set aside and the content is pulled in by that much.
        Frame.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
        // The extra 1 on each side makes up for the border just set to zero. A resize border of 8
        // gives a margin of 9.
        Frame.Margin = maximized
            ? new Thickness(resize.Left + 1, resize.Top + 1, resize.Right + 1, resize.Bottom + 1)
            : new Thickness(0);

        MaximizeButton.Content = maximized ? "\uE923" : "\uE922";
        MaximizeButton.ToolTip = maximized ? Strings.Caption_Restore : Strings.Caption_Maximize;
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

    private void OnMaximize(object sender, RoutedEventArgs e)
    {
        // One button toggles between the two states.
        if (WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(this);
            return;
        }

        SystemCommands.MaximizeWindow(this);
    }

    private void OnClose(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);
}
