namespace GalbeRa.Deploy.UI.Pages;

/// <summary>
/// The placeholder the shell shows for a section that navigation reaches but that has no page behind it yet.
/// </summary>
/// <param name="Title">What the section is.</param>
/// <param name="Glyph">The icon shown for the section.</param>
/// <param name="Message">What the section is waiting on.</param>
public sealed record ComingSoonPage(string Title, string Glyph, string Message)
{
    /// <summary>
    /// Read once, when the page is built, so a later culture change leaves an open page's heading
    /// as it was.
    /// </summary>
    public string Heading { get; } = Strings.ComingSoon_Heading;
}
