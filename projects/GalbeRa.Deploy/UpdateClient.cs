/*
 * Asks the deployment site what it offers the installed version of a product, then downloads an
 * announced package into a new temporary folder. The package is returned only after its size,
 * SHA-256, Authenticode signer, MSI version and upgrade code match what the site announced. The
 * calls go in order: CheckForUpdateAsync, then DownloadAsync with a PublishedVersion, then the
 * static Install with the UpdatePackage it returned. The check and the download share one
 * HttpClient, which Dispose releases.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Msi;
using GalbeRa.Deploy.Signing;
using GalbeRa.Deploy.Updates;

namespace GalbeRa.Deploy;

/// <summary>Où et comment une application cherche ses mises à jour.</summary>
public sealed record UpdateClientOptions
{
    /// <summary>
    /// The site that answers both the update check and the download. Relative package URLs are
    /// resolved against it.
    /// </summary>
    public string BaseAddress { get; init; } = ApiRoutes.DefaultBaseAddress;

    /// <summary>
    /// This channel is sent with every update check.
    /// </summary>
    public string Channel { get; init; } = Channels.Stable;

    /// <summary>Le signataire Authenticode attendu des paquets téléchargés.</summary>
    public string ExpectedSigner { get; init; } = "Fabrikam Logiciels Ltée";
}

/// <summary>Un paquet téléchargé qui n'est pas celui que le site annonçait (taille, SHA-256, signature, identité MSI).</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>
/// Mise à jour d'une application installée par MSI : ce que le site propose à la version installée,
/// le téléchargement vérifié du paquet, puis son installation par msiexec.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private readonly string product;
    private readonly UpdateClientOptions options;
    /// <summary>
    /// A 30-minute timeout leaves room for large packages. The client is shared by all calls and
    /// owned by this instance.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public UpdateClient(string product, UpdateClientOptions? options = null)
    {
        this.product = product;
        // A null options argument gives the defaults: the default site, the stable channel and the
        // built-in signer.
        this.options = options ?? new UpdateClientOptions();
    }

    /// <summary>Ce que voit la version installée ; un produit inconnu du site lève HttpRequestException (404).</summary>
    public async Task<UpdateCheck> CheckForUpdateAsync(Version installed, CancellationToken cancellation = default)
    {
        // Each check builds its own API client over the shared HttpClient and disposes it at the
        // end.
        using var api = new DeployApiClient(http, options.BaseAddress, transparentCache: false);
        try
        {
            return await api.CheckUpdateAsync(product, installed.ToString(3), options.Channel, cancellation)
                ?? throw new HttpRequestException($"{product} est inconnu du site.", null, HttpStatusCode.NotFound);
        }
        catch (DeployApiException exception)
        {
            // API failures are rethrown as HttpRequestException, keeping the status and the
            // original exception, so callers catch a single type.
            throw new HttpRequestException(exception.Message, exception, exception.Status);
        }
    }

    /// <summary>Télécharge le paquet dans un dossier temporaire et le vérifie avant de le rendre.</summary>
    public async Task<UpdatePackage> DownloadAsync(PublishedVersion version, IProgress<double>? progress = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(version);
        // The base is given a trailing slash so a relative Url resolves beneath its last segment
        // instead of replacing it. An absolute Url ignores the base.
        var url = new Uri(new Uri(options.BaseAddress.TrimEnd('/') + "/"), version.Url);
        // Every download gets a folder of its own. On success it is kept for the installer, and on
        // a failed verification it is deleted.
        var folder = Directory.CreateTempSubdirectory("mise-a-jour-");
        var path = Path.Combine(folder.FullName, PackageName.VersionedFile(product, version.Version));

        // ResponseHeadersRead streams the body to disk instead of holding the whole package in
        // memory. The using blocks close the file before Verify reopens it.
        using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation))
        {
            response.EnsureSuccessStatusCode();
            // The Content-Length header comes first, then the announced size. A total of 0 turns
            // off the intermediate progress reports.
            var total = response.Content.Headers.ContentLength ?? version.Size ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync(cancellation);
            await using var output = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                received += read;
                if (total > 0)
                {
                    // For example, 40,960 bytes received of 81,920 reports 0.5. A body longer than
                    // the total reports values above 1.
                    progress?.Report((double)received / total);
                }
            }
        }

        try
        {
            // Any failure in Verify, verification or I/O, deletes the folder and the file before
            // the exception goes on.
            Verify(path, version);
        }
        catch
        {
            folder.Delete(recursive: true);
            throw;
        }
        // A final 1 is reported even when the total was unknown and no intermediate progress was
        // sent.
        progress?.Report(1);
        return new UpdatePackage(path, version);
    }

    /// <summary>
    /// The checks go from cheapest to costliest, and the first mismatch throws
    /// UpdateVerificationException.
    /// </summary>
    private void Verify(string path, PublishedVersion version)
    {
        var size = new FileInfo(path).Length;
        // The size is compared only when the site announced one.
        if (version.Size is { } expected && expected != size)
        {
            throw new UpdateVerificationException($"Taille reçue {size} octets, annoncée {expected}.");
        }
        using (var stream = File.OpenRead(path))
        {
            var sha = Convert.ToHexStringLower(SHA256.HashData(stream));
            // The hash is required: a version with no announced SHA-256 is always rejected. The
            // lowercase hex is compared with the announced value ignoring case.
            if (version.Sha256 is null || !string.Equals(sha, version.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateVerificationException("Empreinte SHA-256 différente de celle annoncée par le site.");
            }
        }
        // The size and hash checks run first, but off Windows no package is ever accepted.
        if (!OperatingSystem.IsWindows())
        {
            throw new UpdateVerificationException("Signature Authenticode et identité MSI : vérifiables sous Windows seulement.");
        }
        var signature = AuthenticodeSignature.Verify(path);
        // The signature must be valid, and its signer name must equal ExpectedSigner exactly, with
        // case sensitive.
        if (!signature.IsValid || signature.SignerName != options.ExpectedSigner)
        {
            throw new UpdateVerificationException($"Signature du paquet : {signature.Description} ({signature.SignerName ?? "aucun signataire"}).");
        }
        var identity = MsiProperties.Read(path) ?? throw new UpdateVerificationException("Le fichier n'est pas un MSI lisible.");
        // ProductVersion must match the announced version string exactly. The upgrade code is
        // checked only when announced, and then ignoring case.
        if (identity.ProductVersion != version.Version
            || (version.UpgradeCode is { } code && !string.Equals(identity.UpgradeCode, code, StringComparison.OrdinalIgnoreCase)))
        {
            throw new UpdateVerificationException($"Le MSI ({identity.ProductVersion}, {identity.UpgradeCode}) n'est pas la version annoncée.");
        }
    }

    /// <summary>Lance msiexec sur le paquet vérifié ; <see cref="InstallMode.AfterClose"/> attend la fin de ce programme.</summary>
    public static void Install(UpdatePackage package, InstallMode mode)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("msiexec : Windows seulement.");
        }
        // Quiet gives /qn with no UI, and Interactive gives the full UI. Every other mode,
        // AfterClose included, gives /passive with a progress bar only.
        var ui = mode switch { InstallMode.Quiet => " /qn", InstallMode.Interactive => string.Empty, _ => " /passive" };
        // The package path is quoted because it sits in a temporary folder, and /norestart stops
        // msiexec from restarting the machine.
        var arguments = $"/i \"{package.Path}\"{ui} /norestart";
        // In AfterClose mode, a PowerShell process waits for this process to exit and then starts
        // msiexec. The quotes around the path are escaped as \" so they survive inside the
        // -Command string.
        var start = mode == InstallMode.AfterClose
            ? new ProcessStartInfo("powershell.exe",
                $"-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; Start-Process msiexec.exe -ArgumentList '{arguments.Replace("\"", "\\\"")}'\"")
            : new ProcessStartInfo("msiexec.exe", arguments);
        start.UseShellExecute = false;
        // Only the PowerShell launcher runs without a window. msiexec shows whatever UI the mode
        // asked for.
        start.CreateNoWindow = mode == InstallMode.AfterClose;
        // The process handle is released at once. Install does not wait for msiexec and does not
        // see its result.
        using var process = Process.Start(start) ?? throw new InvalidOperationException("msiexec n'a pas démarré.");
    }

    /// <summary>
    /// This releases the HttpClient shared by the check and the download.
    /// </summary>
    public void Dispose() => http.Dispose();
}
