using System.Globalization;
using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Modules.AppAware.Contracts;

namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>
/// The engine of the jobs of kind <see cref="BackupSourceKind.Applications"/>: each source goes through the agent
/// of its kind into its own dynamic archive (<c>app-NN.bak.didx</c>, <c>app-NN.tar.didx</c>), then the catalog
/// <see cref="AppCatalog.BlobName"/> records what each archive holds, for the restore.
/// </summary>
internal sealed class AppBackupSource(IEnumerable<IApplicationAgent> agents) : IBackupSourceProvider
{
    public BackupSourceKind Kind => BackupSourceKind.Applications;

    public async Task<BackupSourceResult> BackupAsync(BackupSourceContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var records = new List<AppRecord>();
        long read = 0;
        foreach (var text in context.Job.Sources)
        {
            // A source that does not parse stops the whole job before the catalog is written, so
            // no partial catalog is uploaded.
            if (!AppSource.TryParse(text, out var source) || source is null)
            {
                throw new InvalidOperationException("appaware.source-invalid");
            }
            var agent = agents.FirstOrDefault(a => a.Kind == source.Kind)
                ?? throw new InvalidOperationException("appaware.agent-unavailable");
            // Names are numbered by position with two digits. If the second source is SQL Server
            // it goes to app-02.bak.didx; other kinds get .tar. A hundredth source gets three
            // digits.
            var name = string.Create(CultureInfo.InvariantCulture,
                $"app-{records.Count + 1:00}.{(source.Kind == ApplicationKinds.SqlServer ? "bak" : "tar")}.didx");
            // before holds the bytes of the earlier sources, so progress is cumulative. After a
            // 500-byte first archive, 20 bytes into the second reports 520.
            var before = read;
            AgentResult result;
            await using (var archive = new LazyArchive(token => context.Writer.CreateDynamicArchiveAsync(name, token)))
            {
                // The full flag is true only for BackupMode.Full; every other mode passes false.
                result = await agent.BackupAsync(source, context.Job.Options.Mode == BackupMode.Full, archive,
                    done => context.Progress.Report(new BackupProgress(before + done, 0, source.ToString())),
                    cancellationToken);
                // The archive is closed before its result is recorded.
                await archive.CloseAsync(cancellationToken);
            }
            read += result.Size;
            // The restore matches the record's kind with the source's: the kind of the source is written.
            records.Add(new AppRecord(source.ToString(), source.Kind, result.Name, name, result.Format, result.Size,
                result.Detail));
        }
        // The catalog is uploaded last, after every archive has been written.
        await context.Writer.UploadBlobAsync(AppCatalog.BlobName,
            JsonSerializer.SerializeToUtf8Bytes(new AppCatalog(records), AppCatalog.Json), cancellationToken);
        return new BackupSourceResult(read, 0, []);
    }
}
