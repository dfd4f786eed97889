namespace GalbeRa.Deploy.Desktop;

/// <summary>Quoi : une action ou un constat de l'interface.
/// Pourquoi : l'historique reste interrogeable (niveau, type, période, recherche) sans dépendre du texte rendu.</summary>
public sealed record ActivityEntry
{
    /// <summary>
    /// A copy made with "with" keeps this Id instead of drawing a new one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Local time with its offset, taken when the entry is built.
    /// </summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;
    public ActivityLevel Level { get; init; } = ActivityLevel.Information;
    public ActivityKind Kind { get; init; } = ActivityKind.Application;
    public required string Message { get; init; }
    public string? Detail { get; init; }

    /// <summary>Site concerné quand l'action s'exécute sur un poste précis.</summary>
    public string? Site { get; init; }
}

/// <summary>Filtres de l'historique. Tous facultatifs et cumulables (niveau et/ou type).</summary>
public sealed record ActivityQuery(
    ActivityLevel? Level = null,
    ActivityKind? Kind = null,
    string? Site = null,
    DateTimeOffset? Since = null,
    string? Text = null);

/// <summary>Quoi : jusqu'où conserver l'historique et comment archiver le plus ancien.
/// Pourquoi : la rétention est une décision d'exploitation, pas de développement.</summary>
public sealed record LogRetention
{
    /// <summary>Durées proposées à l'exploitant.</summary>
    public static IReadOnlyList<int> DayChoices { get; } = [ 30, 90, 180, 365 ];
    /// <summary>
    /// Every choice falls inside the ArchiveMonths clamp range.
    /// </summary>
    public static IReadOnlyList<int> MonthChoices { get; } = [ 6, 12, 24, 36, 60 ];

    /// <summary>Durée de conservation, les entrées plus anciennes sont supprimées.</summary>
    public int KeepDays { get; init; } = 90;

    /// <summary>Regrouper les entrées supprimées dans un fichier d'archive.</summary>
    public bool Archive { get; init; } = true;

    /// <summary>Durée de conservation de ces archives, en mois.</summary>
    public int ArchiveMonths { get; init; } = 24;

    /// <summary>Dossier choisi par l'exploitant pour les archives.</summary>
    public string? ArchiveFolder { get; init; }

    /// <summary>
    /// Returns a copy and leaves this one unchanged. KeepDays is clamped to 1..3650 and
    /// ArchiveMonths to 1..120, so 0 becomes 1 and 200 becomes 120. A blank folder becomes null,
    /// and " D:\Arch " becomes "D:\Arch".
    /// </summary>
    public LogRetention Normalized() =>
        this with
        {
            KeepDays = Math.Clamp(KeepDays, 1, 3650),
            ArchiveMonths = Math.Clamp(ArchiveMonths, 1, 120),
            ArchiveFolder = string.IsNullOrWhiteSpace(ArchiveFolder) ? null : ArchiveFolder.Trim(),
        };
}
