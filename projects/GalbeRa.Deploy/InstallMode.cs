namespace GalbeRa.Deploy;

/// <summary>
/// Mode d'affichage de l'installation d'un MSI.
/// </summary>
public enum InstallMode
{
    /// <summary>Assistant complet visible.</summary>
    Interactive = 0,

    /// <summary>Progression visible, aucune interaction attendue.</summary>
    Passive = 1,

    /// <summary>Aucune fenêtre.</summary>
    Quiet = 2,

    /// <summary>Progression visible, une fois le programme appelant fermé.</summary>
    AfterClose = 3
}
