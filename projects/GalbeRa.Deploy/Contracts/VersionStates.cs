namespace GalbeRa.Deploy.Contracts;

/// <summary>
/// États d'une version.
/// </summary>
public static class VersionStates {
    /// <summary>Version en attente de validation.</summary>
    public const string Pending = "en-attente";

    /// <summary>Version validée.</summary>
    public const string Validated = "validee";

    /// <summary>Version retirée.</summary>
    public const string Withdrawn = "retiree";
}
