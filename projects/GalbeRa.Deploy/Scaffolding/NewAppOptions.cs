namespace GalbeRa.Deploy.Scaffolding;

/// <summary>
/// Paramètres d'une nouvelle application : tout ce qui varie d'une application
/// à l'autre, le reste du gabarit étant identique.
/// </summary>
public sealed record NewAppOptions
{
    public required string Root { get; init; }

    /// <summary>Nom sans espace du répertoire.</summary>
    public required string Product { get; init; }

    public required string Name { get; init; }
    public required string Description { get; init; }

    /// <summary>Projet .csproj du programme dans son dépôt de sources.</summary>
    public required string AppProject { get; init; }

    public string Icon { get; init; } = """src\App\app.ico""";
    public string Website { get; init; } = "https://galbera.example";
    /// <summary>
    /// A fresh Guid is drawn for each instance unless one is given, so two separately built options
    /// never share an upgrade code.
    /// </summary>
    public Guid UpgradeCode { get; init; } = Guid.NewGuid();
}
