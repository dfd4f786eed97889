namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// Ce qu'un essai réel a rapporté d'un site, ou rien du tout — etat « inconnu »
/// plutôt qu'un « injoignable » qui prétendrait avoir mesuré quelque chose.
/// </summary>
public sealed record SiteProbeResult(
    SiteReachability Reachability,
    TokenState Token,
    int? ApplicationCount = null,
    string? Detail = null)
{
    /// <summary>L'état d'un site pas encore sondé : joignabilité et jeton inconnus.</summary>
    public static SiteProbeResult NotTried { get; } = new(SiteReachability.Unknown, TokenState.Unknown);
}
