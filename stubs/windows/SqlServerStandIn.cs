// STAND-IN for SQL Server (SqlServerAgent: the instances named in the registry, BACKUP DATABASE and RESTORE DATABASE
// over shared memory), for the Linux run. The instances are the folders <root>/sqlserver/<INSTANCE> (upper case), their
// databases the folders inside, and a database's dump is the tar of its files: discovery lists those folders, a backup
// writes the dump into the archive it is given, a restore writes the dump to a work folder, unpacks it (TarFolder) and
// puts the files in place of the database or under the new name.
using System.Formats.Tar;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Modules.AppAware;
using GalbeRa.Backup.Modules.AppAware.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Stubs.Windows;

public static class SqlServerStandIn
{
    /// <summary>Registers the folder-backed agent in place of SqlServerAgent (discovery, backup and restore).</summary>
    public static IServiceCollection Add(IServiceCollection services, string root)
    {
        services.AddSingleton(new FolderSqlServer(Path.Combine(root, "sqlserver")));
        services.AddSingleton<IApplicationAgent>(sp => sp.GetRequiredService<FolderSqlServer>());
        services.AddSingleton<ISqlRestore>(sp => sp.GetRequiredService<FolderSqlServer>());
        return services;
    }
}

internal sealed class FolderSqlServer(string root) : IApplicationAgent, ISqlRestore
{
    private const int CopyBuffer = 1 << 20;

    public string Kind => ApplicationKinds.SqlServer;

    public Task<IReadOnlyList<ApplicationItemDto>> DiscoverAsync(CancellationToken cancellationToken)
    {
        var items = new List<ApplicationItemDto>();
        foreach (var instance in Folders(new DirectoryInfo(root)).Where(i => AppSource.IsInstance(i.Name) && i.Name == i.Name.ToUpperInvariant()))
        {
            foreach (var database in Folders(instance).Where(d => AppSource.IsDatabase(d.Name)))
            {
                var size = database.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                items.Add(new ApplicationItemDto($"sql:{instance.Name}/{database.Name}", Kind, database.Name,
                    $"{instance.Name} · ONLINE · FULL", size));
            }
        }
        return Task.FromResult<IReadOnlyList<ApplicationItemDto>>(items);
    }

    public async Task<AgentResult> BackupAsync(AppSource source, bool full, IArchiveWriter archive, Action<long> progress,
        CancellationToken cancellationToken)
    {
        var folder = Path.Combine(root, source.Instance, source.Name);
        if (!Directory.Exists(folder))
        {
            throw new InvalidOperationException("appaware.sql-database-missing");
        }
        await using var output = new ArchiveWriteStream(archive, progress);
        await using (var tar = new TarWriter(output, TarEntryFormat.Pax, leaveOpen: true))
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                await tar.WriteEntryAsync(file, Path.GetRelativePath(folder, file), cancellationToken);
            }
        }
        return new AgentResult(source.Name, "bak", output.Position, "Complète (copie) · FULL");
    }

    public async Task RestoreAsync(string instance, Stream backup, string original, string target, Action<long> progress,
        CancellationToken cancellationToken)
    {
        var destination = Path.Combine(root, instance, target);
        if (!string.Equals(original, target, StringComparison.OrdinalIgnoreCase) && Directory.Exists(destination))
        {
            throw new InvalidOperationException("appaware.sql-database-exists");
        }
        // Beside the instances, never listed as one; off Windows a SafeFolder is 0700 and takes no reader.
        var work = Directory.CreateDirectory(Path.Combine(root, ".work")).FullName;
        using var dump = SafeFolder.CreateNew(work, Guid.NewGuid().ToString("N"), null!);
        using var files = SafeFolder.CreateNew(work, Guid.NewGuid().ToString("N"), null!);
        try
        {
            await using (var output = dump.CreateFile(["database.bak"], CopyBuffer))
            {
                var buffer = new byte[CopyBuffer];
                long done = 0;
                int read;
                while ((read = await backup.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    progress(done += read);
                }
            }
            await using (var input = dump.OpenRead(["database.bak"], CopyBuffer))
            {
                await TarFolder.UnpackAsync(input, files, cancellationToken);
            }
            if (Directory.Exists(destination))
            {
                Directory.Delete(destination, recursive: true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            Directory.Move(files.FullPath, destination);
        }
        finally
        {
            dump.DeleteAll();
            files.DeleteAll();
        }
    }

    private static IEnumerable<DirectoryInfo> Folders(DirectoryInfo parent) =>
        parent.Exists ? parent.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.Ordinal) : [];
}
