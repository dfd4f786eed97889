namespace GalbeRa.Deploy.Desktop;

/// <summary>Une clé SSH connue : son identifiant, son type, où elle est rangée et son empreinte.</summary>
public sealed record SshKeyInfo(
    string Id,
    string Type,
    SshKeyStorage Storage,
    string Fingerprint,
    string Comment,
    DateTimeOffset? CreatedOn = null);

/// <summary>Une demande de création de clé SSH.</summary>
public sealed record SshKeyRequest(
    string Id,
    SshKeyKind Kind,
    string Comment,
    bool Passphrase);

/// <summary>Les règles de nommage des clés SSH.</summary>
public static class SshKeyRules
{
    /// <summary>
    /// Un identifiant de 64 caractères au plus, en lettres ASCII, chiffres, '-', '.' ou '_',
    /// qui ne commence pas par un point et ne finit pas par ".pub".
    /// </summary>
    public static bool IsValidId(string? id)
    {
        // Null and empty are checked first so id[0] is never read on an empty string; 65
        // characters already fails.
        if (string.IsNullOrEmpty(id) || id.Length > 64 || id[0] == '.') return false;

        if (!id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) return false;

        // Case is ignored, so "key.PUB" is refused too.
        return !id.EndsWith(".pub", StringComparison.OrdinalIgnoreCase);
    }
}
