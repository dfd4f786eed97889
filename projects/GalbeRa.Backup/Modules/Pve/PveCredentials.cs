namespace GalbeRa.Backup.Modules.Pve;

/// <summary>Helpers partages pour la configuration des connexions PVE.</summary>
public static class PveCredentials
{
    /// <summary>
    /// Port HTTPS standard de l'API Proxmox VE.
    /// </summary>
    public const int DefaultPort = 8006;

    /// <summary>
    /// Calcule l'en-tete d'authentification par API token.
    /// </summary>
    public static string ApiTokenHeader(string userId, string tokenId, string secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentException.ThrowIfNullOrWhiteSpace(tokenId);
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);
        // Since the value is joined with '!' and '=', a '!' in the user id or '=' in the token id
        // would shift where each part ends.
        if (!userId.Contains('@', StringComparison.Ordinal) ||
            userId.Contains('!', StringComparison.Ordinal) ||
            tokenId.Contains('=', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "User identifier must look like name@realm and the token identifier must not contain '='.",
                nameof(userId));
        }
        // Example: "root@pam", "backup", "xyz" gives "PVEAPIToken=root@pam!backup=xyz".
        return $"PVEAPIToken={userId}!{tokenId}={secret}";
    }
}
