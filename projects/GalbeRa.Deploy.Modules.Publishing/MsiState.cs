namespace GalbeRa.Deploy.Modules.Publishing;

/// <summary>État d'inspection d'un paquet déposé.</summary>
public enum MsiState
{
    /// <summary>Lectures en cours.</summary>
    Inspecting,

    /// <summary>Paquet prêt à publier sans avertissement.</summary>
    Ready,

    /// <summary>Paquet prêt, avec avertissements à relire.</summary>
    Warnings,

    /// <summary>Paquet incomplet ou invalide, publication impossible.</summary>
    Blocked,

    /// <summary>Publication en cours.</summary>
    Publishing
}
