using System.IO;

using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Providers.KeyStores;

/// <summary>
/// One token file per remote server, encrypted by the current Windows account — the same
/// format as the service's own token, which is now only one entry of these.
/// </summary>
public sealed class DpapiSiteTokens : ISiteTokens, ISiteTokenSecret
{
    /// <summary>Characters shown in interfaces; the rest of the hash stays implicit.</summary>
    private const int FingerprintLength = 16;

    private readonly string _folder;

    /// <summary>
    /// <paramref name="folder"/> is a parameter for tests; production uses the folder of the
    /// local token.
    /// </summary>
    public DpapiSiteTokens(string? folder = null)
        => _folder = folder ?? Path.GetDirectoryName(TokenStore.DefaultPath)!;

    /// <summary>
    /// Private by construction: a site's <paramref name="siteId"/> comes from a profile the
    /// user imports, and the file is deleted by <see cref="Remove"/> — an id shaped
    /// <c>..\other</c> must not be a way to make the application decrypt or delete a file
    /// that contains many other tokens. The local server has its own file, where the
    /// service has always kept it.
    /// </summary>
    public string PathOf(string siteId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(siteId);
        // The local id is tested first, so it maps to the service's file beside the Sites folder,
        // not inside it.
        if (siteId == "deploy-galbera")
            return Path.Combine(_folder, Path.GetFileName(TokenStore.DefaultPath));

        // Only ASCII letters, digits, '-' and '_' pass, so dots and path separators cannot leave
        // the Sites folder. This check runs after the local id, which keeps its own file.
        if (siteId.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            throw new ArgumentException("Invalid site identifier.", nameof(siteId));
        return Path.Combine(_folder, "Sites", siteId + ".xml");
    }

    /// <summary>
    /// This only checks that the file exists. A file written under another Windows account counts
    /// here even though Read returns null for it.
    /// </summary>
    public bool Has(string siteId) => File.Exists(PathOf(siteId));

    /// <summary>Safe to display; proves the user and the host stay the same.</summary>
    public string? Fingerprint(string siteId)
    {
        var token = Read(siteId);
        return token is null ? null : TokenStore.Hash(token)[..FingerprintLength];
    }

    public void Save(string siteId, string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        var path = PathOf(siteId);
        // The Sites folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Trimming means whitespace pasted around a token is not stored.
        TokenStore.Save(token.Trim(), path);
    }

    /// <summary>Generates and saves a new token; returns its fingerprint.</summary>
    public string CreateNew(string siteId)
    {
        var token = TokenStore.Generate();
        Save(siteId, token);
        return TokenStore.Hash(token)[..FingerprintLength];
    }

    public void Remove(string siteId)
    {
        // The local token is the service's and stays there: removing the last server from
        // the list never erases the token of the computer's own service.
        if (siteId != "deploy-galbera")
            File.Delete(PathOf(siteId));
    }

    /// <summary>
    /// The site's clear token, for calls made by the signed-in user. Null when this profile
    /// has no token on this machine or the file cannot be read — which happens after a
    /// change of Windows user, and surfaces as an authentication failure rather than as a
    /// crash.
    /// </summary>
    public string? Read(string siteId)
    {
        // An invalid id throws here, outside the try, rather than returning null.
        var path = PathOf(siteId);
        if (!File.Exists(path))
            return null;
        try
        {
            return TokenStore.ReadFile(path);
        }
        // Another account, a corrupt file or a file another program has half-written: the
        // application works without this site rather than refusing to start over it.
        catch (Exception ex) when (ex is InvalidDataException or System.Security.Cryptography.CryptographicException
                                      or System.Xml.XmlException or IOException or FormatException)
        {
            return null;
        }
    }
}
