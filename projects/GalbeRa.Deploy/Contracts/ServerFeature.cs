namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Fonctionnalités annoncées par un serveur.
/// </summary>
public static class ServerFeature {
    /// <summary>Fiches d'information attachées aux versions.</summary>
    public const string Sheets = "fiche";

    /// <summary>Icônes et images attachées aux versions.</summary>
    public const string Media = "medias";

    /// <summary>Interrogation des statistiques agrégées.</summary>
    public const string Statistics = "statistiques";

    /// <summary>Provenance géographique des observations.</summary>
    public const string Geolocation = "provenance";

    /// <summary>Comptage des téléchargements.</summary>
    public const string CountedDownloads = "telechargement";
}
