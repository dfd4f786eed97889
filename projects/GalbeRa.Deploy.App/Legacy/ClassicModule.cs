using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.App.Legacy;

/// <summary>
/// L'ex-sélecteur classique reste accessible depuis le rail. Page minimale
/// (<see cref="RailPlacement.Bottom"/>) qui ouvre <see cref="ClassicWindow"/> en fenêtre non modale.
/// </summary>
internal sealed class ClassicModule : IModule
{
    /// <inheritdoc />
    public string Id => "classic";

    /// <inheritdoc />
    public string Title { get; } = Strings.Classic_Title;

    /// <inheritdoc />
    public string Glyph => "\uE8A7";

    /// <inheritdoc />
    public int Order => 50;

    /// <inheritdoc />
    public RailPlacement Placement => RailPlacement.Bottom;

    /// <inheritdoc />
    public Uri? Views => null;

    /// <inheritdoc />
    public object CreatePage() => new ClassicPage();
}

/// <summary>Page « déploiement classique » : une description et un bouton.</summary>
internal sealed partial class ClassicPage
{
    private ClassicWindow? _window;

    /// <summary>Titre affiché.</summary>
    public string Title { get; } = Strings.Classic_PageTitle;

    /// <summary>Titre de section.</summary>
    public string Heading { get; } = Strings.Classic_Heading;

    /// <summary>Texte descriptif.</summary>
    public string Message { get; } = Strings.Classic_Message;

    /// <summary>Libellé du bouton.</summary>
    public string OpenText { get; } = Strings.Classic_Open;

    /// <summary>Ouvre (ou ramène) la fenêtre du sélecteur classique.</summary>
    [RelayCommand]
    private void Open()
    {
        // An open window is brought forward instead of a second one being opened.
        if (_window is not null && _window.IsLoaded)
        {
            _window.Activate();
            return;
        }

        // Owned by the main window, it stays above it and closes with it.
        _window = new ClassicWindow { Owner = Application.Current.MainWindow };
        // Clearing the field lets the next Open create a fresh window once this one has closed.
        _window.Closed += (_, _) => _window = null;
        _window.Show();
    }
}
