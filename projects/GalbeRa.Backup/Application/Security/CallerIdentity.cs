namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Qui appelle le service par le canal, tel que le serveur l'a établi à la connexion (jeton Windows du client, ou
/// utilisateur Unix du pair de la socket).
/// </summary>
/// <param name="Name">Nom du compte, <c>MACHINE\utilisateur</c> ou <c>DOMAINE\utilisateur</c>.</param>
/// <param name="Sid">SID du compte (un utilisateur Unix vaut <c>S-1-22-1-uid</c>).</param>
/// <param name="GroupSids">Groupes actifs du jeton.</param>
/// <param name="DenyOnlyGroupSids">Groupes présents en refus seul (UAC sans élévation).</param>
/// <param name="IsElevated">Jeton élevé ; root sous Unix.</param>
public sealed record CallerIdentity(
    string Name,
    string Sid,
    IReadOnlyCollection<string> GroupSids,
    IReadOnlyCollection<string> DenyOnlyGroupSids,
    bool IsElevated)
{
    /// <summary>Le jeton du client, pour agir ou vérifier un accès en son nom ; absent hors Windows.</summary>
    public ICallerToken? Token { get; init; }
}
