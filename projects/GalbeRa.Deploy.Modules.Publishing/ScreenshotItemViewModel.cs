using CommunityToolkit.Mvvm.ComponentModel;

namespace GalbeRa.Deploy.Modules.Publishing;

/// <summary>
/// Capture d'écran pour l'écran d'ajout : <see cref="ExistingId"/> non nul = capture existante,
/// nul = nouvelle capture à téléverser.
/// </summary>
public sealed partial class ScreenshotItemViewModel : ObservableObject
{
    /// <summary>
    /// Filled by the sheet editor's renumbering as a one-based number in the current culture. It
    /// stays empty until the item has been in that list.
    /// </summary>
    [ObservableProperty]
    private string _position = "";

    /// <summary>
    /// The upload bytes are what gets sent for a new capture. Items loaded from the site pass their
    /// id here, and no upload bytes.
    /// </summary>
    public ScreenshotItemViewModel(string? existingId, byte[] preview, byte[] upload, string name)
    {
        ExistingId = existingId;
        Preview = preview;
        Upload = upload;
        Name = name;
    }

    public string? ExistingId { get; }     // non vide = conservée telle quelle, pas de ré-upload
    public byte[] Preview { get; }         // affichée dans la grille
    public byte[] Upload { get; }          // contenu à envoyer
    public string Name { get; }
}
