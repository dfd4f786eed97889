using CommunityToolkit.Mvvm.ComponentModel;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// Classe mère d'une page de l'application (ADR-0036) : chaque rubrique du panneau de navigation
/// est animée par sa propre instance (singleton du conteneur), de sorte que le ViewModel survit à
/// la navigation — une opération en cours se poursuit quand l'utilisateur quitte puis retrouve la
/// rubrique. <see cref="ActivateAsync"/> est rejouée à chaque affichage : c'est là que la page
/// charge ses données, jamais dans le constructeur (coût d'instanciation au démarrage).
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    /// <summary>Titre de la rubrique (titre de page + nom dans le panneau de navigation).</summary>
    public abstract string Title { get; }

    /// <summary>Glyphe Segoe (caractère de la police d'icônes), par convention l'icône de l'onglet d'origine.</summary>
    public abstract string Glyph { get; }

    /// <summary>
    /// Libellé court dans la rail d'icônes (mode replié, ADR-0036) — défaut : le titre ; les
    /// rubriques au titre composé fournissent leur forme abrégée (<c>Strings.Tab_AppAware</c>).
    /// </summary>
    public virtual string RailTitle => Title;

    /// <summary>Activation de la page (chargement initial ou rafraîchissement) — sans effet par défaut.</summary>
    public virtual Task ActivateAsync() => Task.CompletedTask;

    /// <summary>Désactivation de la page (arrêt d'une boucle d'actualisation) — sans effet par défaut.</summary>
    public virtual void Deactivate()
    {
    }

    /// <summary>
    /// Any display that falls back to ToString, such as a list item without a template, shows the
    /// title rather than the type name. Title is abstract, so every page supplies one.
    /// </summary>
    public override string ToString() => Title;
}
