using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.App;

/// <summary>
/// Navigateur différé : le shell n'existe pas encore quand modules et commandes sont câblés, la cible est
/// renseignée après construction. C'est tout le pourquoi du repli — Catalogue et Accueil consomment
/// <see cref="INavigator"/> sans connaître le shell.
/// </summary>
internal sealed class DeferredNavigator : INavigator
{
    /// <summary>Renseignée par la composition dès que le shell existe.</summary>
    public INavigator? Target { get; set; }

    /// <inheritdoc />
    public string? Current => Target?.Current;

    /// <inheritdoc />
    public bool Navigate(string moduleId) => Target?.Navigate(moduleId) ?? false;

    /// <inheritdoc />
    public bool Navigate(string moduleId, string argument) => Target?.Navigate(moduleId, argument) ?? false;
}
