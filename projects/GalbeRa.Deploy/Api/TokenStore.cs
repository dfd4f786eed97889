using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace GalbeRa.Deploy.Api;

/// <summary>
/// Le jeton de l'API de ce poste. Sous Windows, chiffré pour l'utilisateur (DPAPI) ; ailleurs, un
/// fichier lisible par son seul propriétaire (0600, dossier 0700). Le serveur n'en connaît que
/// l'empreinte (<see cref="Hash"/>).
/// </summary>
public static class TokenStore
{
    /// <summary>
    /// Save and Read must pass the same entropy bytes, or Unprotect fails with a
    /// CryptographicException.
    /// </summary>
    private static readonly byte[] Entropy = "GalbeRa.Deploy.TokenStore"u8.ToArray();

    /// <summary>Le fichier du jeton, dans le dossier local de l'utilisateur (celui des sites, clés et journal).</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "GalbeRa", "Deploy", "jeton.xml");

    public static bool Exists() => File.Exists(DefaultPath);

    public static string Read() => ReadFile(DefaultPath);

    /// <summary>Relit un fichier de jeton (XmlException, FormatException, CryptographicException s'il est illisible).</summary>
    public static string ReadFile(string path)
    {
        var element = XElement.Load(path);
        var bytes = Convert.FromBase64String(element.Value.Trim());
        // Any other protection value, or none at all, is read as plain base64 without decryption.
        if ((string?)element.Attribute("protection") == "dpapi")
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new CryptographicException("Jeton chiffré par DPAPI : lisible sous Windows seulement.");
            }
            bytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
        }
        var token = Encoding.UTF8.GetString(bytes);
        // An empty token is rejected here so that callers never send an empty bearer header.
        return token.Length == 0 ? throw new InvalidDataException("Jeton vide : " + path) : token;
    }

    public static void Save(string token, string? path = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        path ??= DefaultPath;
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var bytes = Encoding.UTF8.GetBytes(token);
        string protection;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(folder);
            bytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            protection = "dpapi";
        }
        else
        {
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            protection = "fichier";
        }

        // The token is written to a side file first, then moved over the real one. An interrupted
        // write therefore leaves the previous token file intact.
        var temporary = path + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // Owner-only read/write, applied as the file is created.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        using (var stream = new FileStream(temporary, options))
        {
            new XElement("jeton", new XAttribute("protection", protection), Convert.ToBase64String(bytes)).Save(stream);
        }
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Un jeton neuf : 32 octets aléatoires, en base64 pour URL.</summary>
    public static string Generate() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>L'empreinte que le serveur tient : SHA-256 du jeton, 64 caractères hexadécimaux minuscules.</summary>
    public static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
