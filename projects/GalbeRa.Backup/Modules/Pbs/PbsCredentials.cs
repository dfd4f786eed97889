using System.Text.RegularExpressions;

namespace GalbeRa.Backup.Modules.Pbs;

/// <summary>Forme du couple identifiant/jeton que PBS attend : <c>userId!token</c> et son en-tête.</summary>
public static partial class PbsCredentials
{
    /// <summary>True seulement pour un identifiant PBS valide, <c>name@realm</c>.</summary>
    public static bool IsValidUserId(string? userId) => userId is not null && UserIdPattern().IsMatch(userId);

    /// <summary>True pour le nom d'un jeton d'API.</summary>
    public static bool IsValidTokenName(string? tokenName) => tokenName is not null && TokenNamePattern().IsMatch(tokenName);

    /// <summary><c>user@realm!token</c>, tel qu'il apparaît dans les journaux PBS.</summary>
    public static string TokenId(string userId, string tokenName) => IsValidUserId(userId) ? !IsValidTokenName(tokenName) ? throw new ArgumentException("Invalid token name.", nameof(tokenName)) : userId + "!" + tokenName
            : throw new ArgumentException("User identifier must look like name@realm.", nameof(userId));

    /// <summary>En-tête HTTP d'authentification à jeton d'API : <c>PBSAPIToken=userId!token:secret</c>.</summary>
    public static string ApiTokenHeader(string userId, string tokenName, string secret)
    {
        // Because this check runs first, a blank secret is reported before any user or token name
        // error.
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);
        // TokenId checks the user before the token name. For example, "backup@pbs", "nightly" and
        // "xyz" give "PBSAPIToken=backup@pbs!nightly:xyz". "a@b" fails because the realm needs at
        // least two characters.
        return "PBSAPIToken=" + TokenId(userId, tokenName) + ":" + secret;
    }

    // Un seul '@', et pas dans le jeton : un identifiant bien formé n'a jamais de ':' ou de '/'.
    [GeneratedRegex(@"^[^\s:/@!]{1,64}@[A-Za-z][A-Za-z0-9.\-_]{1,31}$", RegexOptions.CultureInvariant)]
    private static partial Regex UserIdPattern();

    // '!' exclu aussi : il sert à construire l'identifiant de jeton.
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9.\-_]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex TokenNamePattern();
}
