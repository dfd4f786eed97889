using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Deploy.Desktop;

/// <summary>Fonctionnalités d'un site.</summary>
public sealed record SiteFeatures(bool Sheets, bool Media, bool Statistics, bool Geolocation)
{
    /// <summary>Le serveur n'a répondu sur rien : on ne suppose rien.</summary>
    public static SiteFeatures None { get; } = new(false, false, false, false);
}

/// <summary>
/// L'icône qui accompagne une demande d'écriture. Absente, elle n'est pas envoyée : le
/// programme se contente d'enregistrer les champs qu'il a reçus et ne touche pas au
/// reste -- une mise à jour en tâche de fond ne doit pas effacer ce qu'elle ignore.
/// </summary>
public sealed record IconChange(IconChoice Choice, byte[]? Png = null);

/// <summary>Une capture envoyée : celle à enregistrer, ou le numéro d'une à garder.</summary>
public sealed record ScreenshotUpload(string? ExistingId, byte[]? Image);

/// <summary>
/// Tout ce que l'écran a rempli et qu'il faut porter au serveur. Les captures arrivent
/// comme des instructions, pas comme la liste finale : c'est ce que sait lire le site.
/// </summary>
public sealed record SheetUpload(
    string Product,
    string Version,
    CatalogSheet Sheet,
    ReleaseNotes? Notes,
    IconChange? Icon,
    IReadOnlyList<ScreenshotUpload> Screenshots);
