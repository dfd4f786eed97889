using System.Security.Principal;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Modules.Files.Contracts;
using GalbeRa.Backup.Modules.Files.Pxar;

namespace GalbeRa.Backup.Modules.Files;

public sealed partial class FilesBackupSource
{
  /// <summary>
  /// Une sauvegarde : l'arbre des sources en pxar scindé (métadonnées <c>files.mpxar.didx</c>, contenus
  /// <c>files.ppxar.didx</c>) et le catalogue <c>files.catalog.didx</c>; les fichiers inchangés depuis la sauvegarde
  /// précédente reprennent ses chunks sans être relus. Les sources réseau sont lues sous le compte réseau de la tâche.
  /// </summary>
  public async Task<BackupSourceResult> BackupAsync(BackupSourceContext context, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(context);
    var tree = BuildTree(context.Job.Sources);
    using var token = await NetworkTokenAsync(context.Job, cancellationToken);

    await using var metadata = await context.Writer.CreateDynamicArchiveAsync(FilesModuleInfo.MetadataArchiveName, cancellationToken);
    await using var payload = await context.Writer.CreateDynamicArchiveAsync(FilesModuleInfo.PayloadArchiveName, cancellationToken);
    await using var catalog = await context.Writer.CreateDynamicArchiveAsync(FilesModuleInfo.CatalogArchiveName, cancellationToken);
    await using var previous = await Previous.OpenAsync(context.Writer, payload, logger, cancellationToken);

    var run = new Run(context, logger, previous);
    var encoder = new PxarEncoder(metadata.WriteAsync, payload) { Catalog = new FilesCatalog.Writer(catalog.WriteAsync) };

    async Task WalkAsync()
    {
      var before = previous is null ? null : await previous.RootAsync(cancellationToken);
      await encoder.StartAsync(PxarMetadata.Directory(DateTimeOffset.UnixEpoch), cancellationToken);
      foreach (var child in tree.SortedChildren())
        await run.WriteNodeAsync(encoder, child, await run.ChildAsync(before, child.Name, cancellationToken), cancellationToken);
      await run.FlushAsync(encoder, cancellationToken);
      await encoder.FinishAsync(cancellationToken);
    }

    // Le compte réseau ne sert qu'aux accès distants (ouverture NEW_CREDENTIALS) : le reste du run n'en change pas.
    if (token is not null && OperatingSystem.IsWindows())
      await WindowsIdentity.RunImpersonatedAsync(token, WalkAsync);
    else
      await WalkAsync();

    await metadata.CloseAsync(cancellationToken);
    await payload.CloseAsync(cancellationToken);
    await catalog.CloseAsync(cancellationToken);
    run.Report(string.Empty, force: true);
    return new BackupSourceResult(run.BytesRead, run.Skipped, run.Warnings, run.Incomplete);
  }
}
