namespace GalbeRa.Deploy.Modules.Sites;

/// <summary>Statuts possibles d'un site, pour le chip du Dashboard.</summary>
public enum Tone
{
    /// <summary>
    /// Neutral stays first so that an uninitialized Tone, being zero, reads as Neutral.
    /// </summary>
    Neutral,
    Success,
    Warning,
    Danger
}
