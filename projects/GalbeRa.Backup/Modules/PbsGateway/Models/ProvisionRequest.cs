namespace GalbeRa.Backup.Modules.PbsGateway.Models;

/// <summary>
/// Demande de provisioning côté PBS pour une VM cliente PVE : un token API
/// <paramref name="Token"/> de l'utilisateur <paramref name="User"/>, scopé à
/// <paramref name="Datastore"/>/<paramref name="Ns"/>, avec un rôle <paramref name="Role"/>
/// optionnel et la création optionnelle du namespace.
/// </summary>
public sealed record ProvisionRequest(
    string User,
    string Token,
    string Datastore,
    string Ns,
    bool? CreateNs = null,
    ProvisionRole? Role = null,
    string? Email = null,
    string? Comment = null,
    long? Expire = null);
