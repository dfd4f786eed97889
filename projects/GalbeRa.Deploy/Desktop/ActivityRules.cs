namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// Ce que veut dire "correspond à un filtre" et "ce qui est gardé" : de la logique pure,
/// rien d'UI, une collection en mémoire, un test le dit sans DPAPI ni dossier temporaire.
/// </summary>
public static class ActivityRules
{
    /// <summary>
    /// Plus long, c'est un mauvais message, pas un long : on tronque plutôt que de laisser
    /// une erreur Windows illisible dans la grille.
    /// </summary>
    public const int MaxMessageLength = 500;
    public const int MaxDetailLength = 4000;

    /// <summary>Jusqu'à 90 jours : une action n'est pas un diagnostic.</summary>
    public static TimeSpan Retention { get; } = TimeSpan.FromDays(90);

    public static bool Matches(ActivityEntry entry, ActivityQuery query)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(query);

        if (query.Level is { } level && entry.Level != level) return false;
        if (query.Kind is { } kind && entry.Kind != kind) return false;
        // Since is inclusive: an entry stamped exactly at Since is kept.
        if (query.Since is { } since && entry.At < since) return false;
        if (!string.IsNullOrEmpty(query.Site) &&
            !string.Equals(entry.Site, query.Site, StringComparison.OrdinalIgnoreCase))
            return false;

        // Blank or whitespace-only text sets no text criterion: the entry passes on the other
        // filters alone.
        if (string.IsNullOrWhiteSpace(query.Text)) return true;

        // Les mots se cherchent tous, pas dans l'ordre, dans le message, le détail et le site.
        var haystack = string.Join('\n', entry.Message, entry.Detail, entry.Site);
        // Split on spaces only, so a tab stays inside a word; every word must appear, matched in
        // the current culture ignoring case.
        return query.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(word => haystack.Contains(word, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// The list keeps the input order.
    /// </summary>
    public static IReadOnlyList<ActivityEntry> Filter(IEnumerable<ActivityEntry> entries, ActivityQuery query)
        => entries.Where(entry => Matches(entry, query)).ToList();
}
