using System.Net.Http;
using System.Text.Json;
using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Ssh;
using GalbeRa.Deploy.Updates;

namespace GalbeRa.Deploy.Publishing;

/// <summary>Comment publier : par l'API sécurisée, ou par copie directe via votre propre SSH.</summary>
public sealed record PublishOptions
{
    /// <summary>API (défaut, sans clé à gérer) ou SSH (avancé).</summary>
    public PublishMethod Method { get; init; } = PublishMethod.Api;
    /// <summary>Remplacer une version existante (défaut : non).</summary>
    public bool Replace { get; init; }
    /// <summary>Valider avant de signer (défaut : oui).</summary>
    public bool Validate { get; init; } = true;
    /// <summary>Canal de publication.</summary>
    public string Channel { get; init; } = "stable";
    /// <summary>Adresse du serveur (la plateforme par défaut).</summary>
    public string BaseAddress { get; init; } = "https://updates.example";
    /// <summary>Publication SSH (avancé) : l'adresse du serveur.</summary>
    public string SshServer { get; init; } = "deploy@updates.example";
    /// <summary>Publication SSH : la clé privée.</summary>
    public string? SshKey { get; init; }
    /// <summary>Jeton d'authentification.</summary>
    public string? Token { get; init; }
    /// <summary>Publication SSH : le fichier d'empreintes d'authenticité.</summary>
    public string? SshKnownHosts { get; init; }
    /// <summary>Publication SSH : le port.</summary>
    public int SshPort { get; init; } = 22;
    /// <summary>Fabrique le client HTTP utilisé pour l'API (facultatif).</summary>
    public Func<HttpClient>? CreateClient { get; init; }
    /// <summary>Publication SSH : comment ajouter un produit au serveur.</summary>
    public string SshAddCommand { get; init; } = Server.SiteDeployer.AddCommand;
}
/// <summary>Le résultat d'une publication.</summary>
public sealed record PublishResult(
    PackageInspection Inspection,
    string Outcome,
    bool FixedAddressUpdated,
    string PageUrl,
    string FixedUrl,
    string VersionUrl);

/// <summary>
/// Publie un programme sur un serveur de mise à jour : au serveur d'authentifier l'auteur,
/// de signer et d'enregistrer. Avec l'API, rien à gérer : votre identité (jeton créé depuis
/// le tableau de bord) suffit ; c'est aussi le premier envoi d'un nouveau produit. En SSH,
/// un serveur que vous contrôliez, via les programmes <c>ssh</c> de votre ordinateur.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class Publisher
{
    private readonly PublishOptions options;

    public Publisher(PublishOptions options) => this.options = options;

    /// <summary>Inspecte un programme (et le compare au catalogue en ligne, si joignable).</summary>
    public async Task<PackageInspection> InspectAsync(string msiPath, CancellationToken cancellation = default)
    {
        var inspection = PackageInspection.Inspect(msiPath);
        // Without a product from the filename there is nothing to look up online.
        if (inspection.Product is not null)
        {
            using var api = Api();
            var online = await api.GetProductAsync(inspection.Product!, cancellation);
            inspection.CompareWithOnline(online, options.Replace);
        }
        return inspection;
    }

    /// <summary>Publie : soi-même par l'API sécurisée, ou par copie directe sur votre propre serveur.</summary>
    public async Task<PublishResult> PublishAsync(PackageInspection inspection, CancellationToken cancellation = default)
    {
        // Throws when blocking issues remain; the options' channel always overrides the sheet's.
        var sheet = inspection.ToSheet() with { Channel = options.Channel };
        var icon = inspection.Package?.Icon;

        string outcome;
        bool fixedUpdated;
        if (options.Method == PublishMethod.Api)
        {
            using var api = Api();
            var response = await api.PublishAsync(
                inspection.File.FullName, sheet, icon, options.Replace, options.Validate,
                options.Token ?? TokenStore.Read(), cancellation);
            outcome = $"{response.Outcome}, {response.Version.State}, canal {response.Version.Channel}";
            fixedUpdated = response.FixedAddressUpdated;
        }
        else
        {
            // The SSH path gives no server outcome, so the fixed-address flag comes from asking
            // whether the latest version now equals the one sent.
            await PublishOverSshAsync(inspection, sheet, icon, cancellation);
            using var api = Api();
            var latest = await api.GetLatestAsync(sheet.Product, null, cancellation);
            outcome = "publiee";
            fixedUpdated = latest?.Version == sheet.Version;
        }

        var address = options.BaseAddress.TrimEnd('/');
        return new PublishResult(
            inspection,
            outcome,
            fixedUpdated,
            PageUrl: address + ApiRoutes.Page(sheet.Product),
            FixedUrl: address + "/" + PackageName.FixedFile(sheet.Product),
            VersionUrl: address + "/" + PackageName.VersionedFile(sheet.Product, sheet.Version));
    }

    // --- Transport avancé : copie directe sur un serveur que vous contrôlez ---

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// With a factory, the client it returns is handed to DeployApiClient with true; otherwise the
    /// default constructor is used.
    /// </summary>
    private DeployApiClient Api() => options.CreateClient is { } create
        ? new DeployApiClient(create(), options.BaseAddress, true)
        : new DeployApiClient(options.BaseAddress);

    private async Task PublishOverSshAsync(PackageInspection inspection, PublicationSheet sheet,
        byte[]? icon, CancellationToken cancellation)
    {
        // The staging directory's name becomes the remote directory's name.
        var staging = Directory.CreateTempSubdirectory("publication-");
        try
        {
            File.Copy(inspection.File.FullName,
                Path.Combine(staging.FullName, PackageName.VersionedFile(sheet.Product, sheet.Version)));
            await File.WriteAllTextAsync(Path.Combine(staging.FullName, PackageName.SheetFile(sheet.Product, sheet.Version)),
                JsonSerializer.Serialize(sheet, Json), cancellation);
            if (icon is not null)
            {
                await File.WriteAllBytesAsync(
                    Path.Combine(staging.FullName, PackageName.IconFile(sheet.Product, sheet.Version)), icon, cancellation);
            }

            using var ssh = new OpenSsh(options.SshServer, options.SshKey, options.SshKnownHosts, options.SshPort);
            // Copied into the remote home, so the upload lands at ~/<staging name>, which the
            // command below relies on.
            await ssh.CopyAsync(staging.FullName, ".", cancellation);

            var remote = "~/" + staging.Name;
            // Example: "<AddCommand> ~/publication-abc --remplacer --valider" when both options
            // are on.
            var command = $"{options.SshAddCommand} {remote}"
                          + (options.Replace ? " --remplacer" : string.Empty)
                          + (options.Validate ? " --valider" : string.Empty);
            var exitCode = await ssh.ExecuteAsync(command, cancellation);

            // Only on a non-zero exit is the remote copy removed here, before the error is raised.
            if (exitCode != 0)
            {
                await ssh.ExecuteAsync($"rm -rf {remote}", cancellation);
                throw new InvalidOperationException($"La publication a échoué sur le serveur (code {exitCode}).");
            }
        }
        finally
        {
            // The local staging copy is removed whether the publish succeeded or failed.
            staging.Delete(recursive: true);
        }
    }
}
