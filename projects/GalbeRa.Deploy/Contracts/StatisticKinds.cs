namespace GalbeRa.Deploy.Contracts;

/// <summary>Nature d'une observation statistique.</summary>
public static class StatisticKinds {
    /// <summary>Téléchargement d'un paquet.</summary>
    public const string Download = "telechargement";

    /// <summary>Consultation de mise à jour d'un poste déjà installé.</summary>
    public const string UpdateCheck = "verification";
}
