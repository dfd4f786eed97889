namespace GalbeRa.Deploy.Modules.Publishing;

/// <summary>A finding against the selected MSI.</summary>
/// <param name="Blocking">Publishing is refused until it is resolved or accepted.</param>
public sealed record MsiIssue(bool Blocking, string Text);
