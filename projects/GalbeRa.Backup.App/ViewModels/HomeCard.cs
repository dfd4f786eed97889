using System.Collections.Generic;
using System.Linq;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// The message of the home page, as the page shows it. One source of truth for the visual presentation
/// and for the text spoken by the automation technologies, so that they cannot diverge.
/// </summary>
/// <param name="State">stable state key, never translated.</param>
/// <param name="Glyph">Segoe Fluent glyph of the badge.</param>
/// <param name="TimeText">the time sentence (already built), empty when there is no relevant time.</param>
/// <param name="Title">the title composed with its counter.</param>
/// <param name="Detail">the details of the message.</param>
public sealed record HomeMessage(
    string State,
    string Glyph,
    string TimeText,
    string Title,
    string Detail)
{
    /// <summary>The whole text spoken by the automation technologies.</summary>
    public string Spoken => $"{TimeText}. {Title}. {Detail}";
}

/// <summary>A card of the home page.</summary>
public sealed record HomeCard(
    string Caption,
    string Tone,
    string Glyph,
    string Headline,
    string When,
    IReadOnlyList<string> Lines)
{
    /// <summary>
    /// The complete voice of the card — what its automation technology reads: the non-empty texts joined.
    /// </summary>
    public string Spoken => string.Join(
        ". ",
        new[] { Caption, Headline, When }.Concat(Lines).Where(static t => t.Length > 0));
}
