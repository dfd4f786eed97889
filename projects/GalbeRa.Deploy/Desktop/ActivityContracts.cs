namespace GalbeRa.Deploy.Desktop;

/// <summary>La gravité d'une entrée du journal.</summary>
public enum ActivityLevel { Information, Success, Warning, Error }

/// <summary>Le domaine d'une entrée du journal.</summary>
public enum ActivityKind { Application, Publish, Validation, Withdrawal, Site, Key, Connection, Update, Settings }

/// <summary>Le journal des actions de l'interface.</summary>
public interface IActivityLog
{
    /// <summary>
    /// Adds one entry; Read returns entries newest first.
    /// </summary>
    void Write(ActivityEntry entry);

    /// <summary>Les entrées gardées, les plus récentes d'abord.</summary>
    IReadOnlyList<ActivityEntry> Read();

    void Remove(Guid id);

    /// <summary>
    /// Removes several entries at once by their identifiers.
    /// </summary>
    void RemoveRange(IReadOnlyCollection<Guid> ids);

    void Clear();
}

/// <summary>La rétention du journal et ses archives.</summary>
public interface IActivityArchive
{
    LogRetention Policy { get; set; }

    string DefaultArchiveFolder { get; }

    /// <summary>Range sans attendre ce qui dépasse la rétention.</summary>
    LogArchiveSummary Apply();

    LogArchiveSummary Summary();

    /// <summary>Le journal et ses archives dans un zip ; le nombre d'entrées exportées.</summary>
    int Export(string zipPath);
}
