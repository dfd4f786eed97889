namespace GalbeRa.Backup.Application.Modularity;

/// <summary>Maturité d'un module, affichée à l'interface.</summary>
public enum ModuleMaturity
{
    /// <summary>Nommé dans la feuille de route, pas encore livré.</summary>
    Planned,

    /// <summary>Utilisable mais encore susceptible de changer.</summary>
    Preview,

    /// <summary>Stabilisé : les sauvegardes produites sont censées pouvoir être restaurées par les versions ultérieures.</summary>
    Stable,

    /// <summary>Socle dont les autres modules dépendent, livré pour ce qu'ils en utilisent.</summary>
    Foundation,

    /// <summary>Livré en partie : une part des fonctions annoncées manque encore.</summary>
    Partial,
}
