using System.IO;
using GalbeRa.Deploy.Publishing;

namespace GalbeRa.Deploy.App.Legacy;

/// <summary>
/// Fichier dans la liste de la fenêtre classique.
/// </summary>
public sealed record MsiItem(string Path, PackageInspection? Inspection, string? Error)
{
    /// <summary>Libellé d’état, ✔ publiable, ✖ sinon.</summary>
    public string Title => (Inspection is { CanPublish: true } ? "✔" : "✖") + " " + System.IO.Path.GetFileName(Path);
}
