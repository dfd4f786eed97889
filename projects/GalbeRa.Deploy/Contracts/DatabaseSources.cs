namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Provenance d'une référence de base de données.
/// </summary>
public static class DatabaseSources {
    /// <summary>Référence fournie par l'API.</summary>
    public const string Api = "api";

    /// <summary>Référence fournie par le serveur.</summary>
    public const string Server = "serveur";
}
