/*
 * Runs one signtool command that signs every given file with SHA-256 and an RFC 3161 timestamp,
 * then reads back each file's signature. SigningOptions picks one of two ways to sign. The Azure
 * Artifact Signing dlib is configured by a temporary JSON metadata file and environment settings.
 * The other way selects a certificate by subject name from the user's store. Endpoint, Account and
 * Profile read the environment each time they are used, so nothing is cached between calls. The
 * metadata file exists only while signtool runs and is deleted whether or not signtool succeeds.
 */
using System.Diagnostics;
using System.Text.Json;

namespace GalbeRa.Deploy.Signing;

/// <summary>Comment signer.</summary>
public sealed record SigningOptions
{
    /// <summary>
    /// When no method is given, the Azure dlib is used.
    /// </summary>
    public SigningMethod Method { get; init; } = SigningMethod.Azure;

    /// <summary>Description affichée par Windows (signtool /d) ; null : aucune.</summary>
    public string? Description { get; init; }

    /// <summary>Session Azure ; par défaut celle de DEPLOY_AZURE_CONNEXION, sinon le navigateur.</summary>
    public AzureSignIn AzureSignIn { get; init; } =
        Enum.TryParse<AzureSignIn>(Environment.GetEnvironmentVariable("DEPLOY_AZURE_CONNEXION"), true, out var signIn) ? signIn : AzureSignIn.Navigateur;
}

/// <summary>
/// Signature Authenticode par signtool (Windows SDK) : Azure Artifact Signing (dlib Azure.CodeSigning,
/// compte et profil de DEPLOY_AZURE_ENDPOINT, DEPLOY_AZURE_COMPTE, DEPLOY_AZURE_PROFIL) ou le certificat
/// de la YubiKey (PIV, magasin de l'utilisateur), horodatage RFC 3161, puis vérification de chaque fichier.
/// </summary>
public sealed class CodeSigner
{
    /// <summary>
    /// The certificate subject name passed to signtool with /n on the non-Azure path. Source also
    /// shows it.
    /// </summary>
    private const string Signer = "Fabrikam Logiciels Ltée";

    /// <summary>
    /// This fixes the method, description and sign-in for every SignAsync call on this instance.
    /// </summary>
    private readonly SigningOptions options;

    public CodeSigner(SigningOptions options) => this.options = options;

    /// <summary>
    /// A variable that is unset or empty gives the fallback, so setting DEPLOY_AZURE_COMPTE to ""
    /// still gives the built-in account.
    /// </summary>
    private static string Setting(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    /// <summary>
    /// The environment is read on every access, so Source and the metadata written by SignAsync
    /// reflect the current settings.
    /// </summary>
    private static string Endpoint => Setting("DEPLOY_AZURE_ENDPOINT", "https://weu.codesigning.azure.net");
    private static string Account => Setting("DEPLOY_AZURE_COMPTE", "galbera");
    private static string Profile => Setting("DEPLOY_AZURE_PROFIL", "galbera-public");

    /// <summary>D'où vient la signature.</summary>
    public string Source => options.Method == SigningMethod.Azure
        ? $"Azure Artifact Signing ({Endpoint}, compte {Account}, profil {Profile}, connexion {options.AzureSignIn})"
        : $"YubiKey (certificat PIV « {Signer} »)";

    /// <summary>
    /// Goes to signtool with /tr. Each method has its own timestamp server.
    /// </summary>
    public string TimestampUrl => options.Method == SigningMethod.Azure
        ? "http://timestamp.acs.microsoft.com"
        : "http://timestamp.digicert.com";

    /// <summary>Signe les fichiers en une fois, puis rend la signature relue de chacun.</summary>
    public async Task<IReadOnlyList<(string File, AuthenticodeSignature Signature)>> SignAsync(
        IEnumerable<string> files, CancellationToken cancellation = default)
    {
        // Paths are made absolute first, so the existence check, the signtool arguments and the
        // returned File values all use the same string.
        var paths = files.Select(Path.GetFullPath).ToList();
        // One missing file stops everything before signtool starts, so no file is signed.
        foreach (var path in paths.Where(path => !File.Exists(path)))
        {
            throw new FileNotFoundException("Fichier à signer introuvable.", path);
        }
        // This check runs after the file check, so a missing file is reported as
        // FileNotFoundException even off Windows.
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("Signature Authenticode : signtool et WinTrust, sous Windows seulement.");
        }

        // ArgumentList quotes each entry on its own, so paths and a description that contain
        // spaces need no escaping.
        var start = new ProcessStartInfo(SignTool()) { UseShellExecute = false };
        string? metadata = null;
        // /fd sets the file digest, /tr the timestamp server and /td the timestamp digest. These
        // options come before the method-specific ones and the files.
        foreach (var argument in new[] { "sign", "/v", "/fd", "SHA256", "/tr", TimestampUrl, "/td", "SHA256" })
        {
            start.ArgumentList.Add(argument);
        }
        // An empty description counts as no description.
        if (options.Description is { Length: > 0 } description)
        {
            start.ArgumentList.Add("/d");
            start.ArgumentList.Add(description);
        }
        if (options.Method == SigningMethod.Azure)
        {
            // Twelve hex characters of a new GUID give each run its own file name in the temp
            // folder.
            metadata = Path.Combine(Path.GetTempPath(), "signature-" + Guid.NewGuid().ToString("N")[..12] + ".json");
            // The dlib reads these keys from the metadata file. ExcludeCredentials lists every
            // Azure credential type except the chosen one.
            await File.WriteAllTextAsync(metadata, JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["Endpoint"] = Endpoint,
                ["CodeSigningAccountName"] = Account,
                ["CertificateProfileName"] = Profile,
                ["ExcludeCredentials"] = ExcludedCredentials(options.AzureSignIn)
            }), cancellation);
            start.ArgumentList.Add("/dlib");
            // DEPLOY_AZURE_DLIB can point to another dlib. Otherwise the default location under
            // LocalApplicationData is used.
            start.ArgumentList.Add(Setting("DEPLOY_AZURE_DLIB", Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "MicrosoftArtifactSigningClientTools", "Azure.CodeSigning.Dlib.dll")));
            start.ArgumentList.Add("/dmdf");
            start.ArgumentList.Add(metadata);
        }
        else
        {
            // Le certificat de la YubiKey, vu dans le magasin de l'utilisateur par le minidriver.
            start.ArgumentList.Add("/n");
            start.ArgumentList.Add(Signer);
        }
        // The files go last, after every option.
        paths.ForEach(start.ArgumentList.Add);

        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException("signtool n'a pas démarré.");
            await process.WaitForExitAsync(cancellation);
            // A non-zero exit throws before any file is verified.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"signtool a échoué (code {process.ExitCode}).");
            }
        }
        finally
        {
            // metadata is set only on the Azure path, so the non-Azure path deletes nothing.
            if (metadata is not null)
            {
                File.Delete(metadata);
            }
        }

        // Each file is verified separately. An invalid signature is returned for the caller to
        // inspect, not thrown here.
        return paths.Select(path => (path, AuthenticodeSignature.Verify(path))).ToList();
    }

    /// <summary>La dlib essaie les identités Azure dans l'ordre : seule la voie choisie reste.</summary>
    private static string[] ExcludedCredentials(AzureSignIn signIn)
    {
        // These are the credential types the dlib may try, in its order.
        string[] all =
        [
            "EnvironmentCredential", "WorkloadIdentityCredential", "ManagedIdentityCredential", "SharedTokenCacheCredential",
            "VisualStudioCredential", "VisualStudioCodeCredential", "AzureCliCredential", "AzurePowerShellCredential",
            "AzureDeveloperCliCredential", "InteractiveBrowserCredential"
        ];
        // Example: PowerShell keeps AzurePowerShellCredential. Navigateur, or any value not named
        // here, keeps InteractiveBrowserCredential.
        var kept = signIn switch
        {
            AzureSignIn.PowerShell => "AzurePowerShellCredential",
            AzureSignIn.Cli => "AzureCliCredential",
            _ => "InteractiveBrowserCredential"
        };
        // Exactly one name is dropped, so nine of the ten are always excluded.
        return all.Where(name => name != kept).ToArray();
    }

    /// <summary>signtool du Windows SDK le plus récent (x64), sinon celui du PATH.</summary>
    private static string SignTool()
    {
        // This is the bin folder of the Windows 10 SDK under Program Files (x86).
        var kits = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Kits", "10", "bin");
        // Kit folders are ranked by their full paths compared as case-insensitive strings, not as
        // version numbers, and the first x64 signtool.exe wins. With no kits folder, or no x64
        // signtool in it, the bare name leaves the search to the PATH.
        return Directory.Exists(kits)
            ? Directory.GetDirectories(kits)
                .Select(folder => Path.Combine(folder, "x64", "signtool.exe"))
                .Where(File.Exists)
                .OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault() ?? "signtool.exe"
            : "signtool.exe";
    }
}
