using GalbeRa.Deploy;
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Backup.App.Services;

/// <summary>
/// La mise à jour de la console par le client de mise à jour de Deploy : le contrôle auprès du site (réglage
/// <c>Updates:BaseAddress</c>), le téléchargement vérifié, puis msiexec une fois la console fermée.
/// </summary>
public sealed class UpdateService(string product, UpdateClientOptions options) : IUpdateService
{
    /// <summary>Installée par le MSI : lancée depuis Program Files, pas depuis un dossier de build.</summary>
    public bool IsInstalledBuild { get; } = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) is { Length: > 0 } programs
        && AppContext.BaseDirectory.StartsWith(programs, StringComparison.OrdinalIgnoreCase);

    public async Task<UpdateCheck?> CheckAsync(CancellationToken cancellationToken)
    {
        using var client = new UpdateClient(product, options);
        return await client.CheckForUpdateAsync(UpdateChecker.CurrentVersion, cancellationToken);
    }

    public async Task InstallAsync(PublishedVersion version, CancellationToken cancellationToken)
    {
        using var client = new UpdateClient(product, options);
        var package = await client.DownloadAsync(version, null, cancellationToken);
        UpdateClient.Install(package, InstallMode.AfterClose);
    }
}
