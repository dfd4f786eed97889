namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// Noms stables des moteurs de base de données.
/// </summary>
public static class DatabaseEngines {
    /// <summary>
    /// The summary calls these names stable, so never change a value.
    /// </summary>
    public const string MySql = "MySql";
    public const string Sqlite = "Sqlite";
    public const string SqlServer = "SqlServer";
    public const string PostgreSql = "PostgreSql";
}
