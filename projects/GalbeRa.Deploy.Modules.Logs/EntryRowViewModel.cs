using System.Globalization;
using System.Text;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.UI.Controls;

namespace GalbeRa.Deploy.Modules.Logs;

/// <summary>
/// Represents one <see cref="ActivityEntry"/> row for WPF bindings (display
/// strings + glyphs pre-computed).
/// </summary>
public sealed record EntryRowViewModel(ActivityEntry Entry)
{
    /// <summary>Level of the underlying entry.</summary>
    public ActivityLevel Level => Entry.Level;

    /// <summary>Kind of the underlying entry.</summary>
    public ActivityKind Kind => Entry.Kind;

    /// <summary>Level displayed in French ("Info", "Avertissement", "Erreur").</summary>
    public string LevelText => ActivityLabels.Of(Entry.Level);

    /// <summary>WPF Unicode glyph for the level.</summary>
    public string LevelGlyph => ActivityLabels.GlyphOf(Entry.Level);

    /// <summary>Kind displayed in French ("Système", "Fichier", etc.).</summary>
    public string KindText => ActivityLabels.Of(Entry.Kind);

    /// <summary>WPF Unicode glyph for the kind.</summary>
    public string KindGlyph => ActivityLabels.GlyphOf(Entry.Kind);

    /// <summary>Timestamp in local "yyyy-MM-dd HH:mm:ss" format.</summary>
    public string WhenText =>
        Entry.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Human-readable sentence describing the event.</summary>
    public string Message => Entry.Message;

    /// <summary>Free detail (raw exception, command output). Empty if none.</summary>
    public string Detail => Entry.Detail ?? "";

    /// <summary>True if <see cref="Detail"/> is non-empty.</summary>
    public bool HasDetail => !string.IsNullOrEmpty(Entry.Detail);

    /// <summary>Site/context, or "—" if none.</summary>
    public string SiteText => string.IsNullOrEmpty(Entry.Site) ? "—" : Entry.Site;

    /// <summary>Multi-line text for copying to clipboard or export.</summary>
    public string CopyText
    {
        get
        {
            StringBuilder b = new();
            // Built from the display strings, so the copied header matches the row as shown, in
            // local time.
            b.Append(WhenText).Append(" · ").Append(LevelText).Append(" · ").Append(KindText);
            // Site is left out entirely when empty rather than copied as the "—" placeholder that
            // SiteText shows, so the header never ends in a dash.
            if (!string.IsNullOrEmpty(Entry.Site))
            {
                b.Append(" · ").Append(Entry.Site);
            }

            // AppendLine uses Environment.NewLine, so breaks follow the platform; the message
            // always starts the second line, even when empty.
            b.AppendLine().Append(Entry.Message);
            // Detail gets a third line only when it is non-empty, so entries without detail leave
            // no trailing blank line.
            if (HasDetail)
            {
                b.AppendLine().Append(Entry.Detail);
            }
            return b.ToString();
        }
    }
}
