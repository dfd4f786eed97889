namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>
/// An engine the forge can offer for a database name, with the port that answers it by default.
/// SQLite is the exception: it lives in a file, so it carries no listening port.
/// </summary>
public sealed record DatabaseEngineChoice(string Key, string Label, int DefaultPort)
{
    /// <summary>The engines the forge knows, in the order they are offered.</summary>
    public static IReadOnlyList<DatabaseEngineChoice> All { get; } =
    [
        new("MySql", Strings.Database_EngineMySql, 3306),
        new("PostgreSql", Strings.Database_EnginePostgreSql, 5432),
        new("SqlServer", Strings.Database_EngineSqlServer, 1433),
        new("Sqlite", Strings.Database_EngineSqlite, 0),
    ];

    /// <summary>
    /// Replaces the record's generated member listing, so anything that turns a choice into text
    /// shows its localized label rather than its Key or port.
    /// </summary>
    public override string ToString() => Label;
}
