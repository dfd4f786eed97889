/*
 * Backs up and restores databases of local SQL Server instances, reaching each instance over
 * shared memory with Windows authentication. Discovery reads instance names from the 64-bit
 * registry view and asks each instance for its databases and their sizes. A backup has the server
 * write a copy-only full backup into a new working folder under the instance's default backup
 * folder, created for the instance's service account; the agent then streams that file into the
 * archive and removes the folder. A restore works in reverse: it writes the incoming stream to
 * such a folder, checks the file list and checksums, picks a destination for each logical file,
 * and restores with MOVE clauses. Both paths check the backup folder's ancestry and purge old
 * working folders before creating a new one.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GalbeRa.Backup.Modules.AppAware.Contracts;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;

namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>SQL Server application. The dump is an ordinary copy-only full backup, written to a protected working folder under the instance's backup folder.</summary>
internal sealed class SqlServerAgent(ILogger<SqlServerAgent> logger) : IApplicationAgent, ISqlRestore
{
    /// <summary>
    /// Stored as the kind of every item DiscoverAsync returns.
    /// </summary>
    public string Kind => "SqlServer";

    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes (4 MiB), used both as the file stream buffer and as the
    /// copy chunk.
    /// </summary>
    private const int CopyBuffer = 4 << 20;
    /// <summary>Most data and log files accepted from a dump.</summary>
    private const int MaxDatabaseFiles = 256;

    /// <summary>The dump inside the protected working folder.</summary>
    private const string BackupFile = "database.bak";

    /// <summary>
    /// Working folders whose creation time is more than 12 hours old are treated by PurgeLeftovers
    /// as left behind by an interrupted run.
    /// </summary>
    private static readonly TimeSpan Leftover = TimeSpan.FromHours(12);

    /// <summary>Local (registry view as of now) named instances; the default instance is named MSSQLSERVER.</summary>
    public static IReadOnlyList<string> Instances()
    {
        // The 64-bit view is opened explicitly so that a 32-bit process still sees the instance
        // list of a 64-bit server.
        using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        // Each value name under this key is one instance. Names are upper-cased so that the exact
        // "MSSQLSERVER" comparisons in ConnectionString and ServiceSid match. A missing key yields
        // an empty list.
        return key is null ? [] : key.GetValueNames().Where(AppSource.IsInstance).Select(n => n.ToUpperInvariant()).ToList();
    }

    /// <summary>
    /// The "lpc:" prefix forces the shared-memory protocol, so only this machine is reached: "."
    /// for the default instance, ".\NAME" for a named one. Pooling is off so each connection is
    /// really closed when disposed.
    /// </summary>
    public static string ConnectionString(string instance) => new SqlConnectionStringBuilder
    {
        DataSource = instance == "MSSQLSERVER" ? "lpc:." : @"lpc:.\" + instance,
        InitialCatalog = "master",
        IntegratedSecurity = true,
        Encrypt = SqlConnectionEncryptOption.Optional,
        ApplicationName = "GalbeRa Backup",
        ConnectTimeout = 15,
        Pooling = false,
    }.ConnectionString;

    /// <summary>Databases of every local instance other than tempdb.</summary>
    public async Task<IReadOnlyList<ApplicationItemDto>> DiscoverAsync(CancellationToken cancellationToken)
    {
        var items = new List<ApplicationItemDto>();
        foreach (var instance in Instances())
        {
            // A SqlException from one instance is logged and that instance is skipped, so a
            // stopped instance does not hide the others; any other exception still propagates.
            try
            {
                await using var connection = new SqlConnection(ConnectionString(instance));
                await connection.OpenAsync(cancellationToken);
                // sys.master_files sizes are counted in 8 KB pages and are summed as bigint so
                // large databases do not overflow int. For example, 1,280 pages × 8192 gives
                // 10,485,760 bytes.
                await using var command = new SqlCommand("""
                    SELECT d.name, d.state_desc, d.recovery_model_desc, SUM(CAST(f.size AS bigint)) * 8192
                    FROM sys.databases d JOIN sys.master_files f ON f.database_id = d.database_id
                    WHERE d.name <> N'tempdb'
                    GROUP BY d.name, d.state_desc, d.recovery_model_desc
                    ORDER BY d.name
                    """, connection);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var name = reader.GetString(0);
                    // Names rejected by AppSource.IsDatabase are not offered, so they never reach
                    // BackupAsync as a source.
                    if (!AppSource.IsDatabase(name)) continue;
                    // The item id has the form "sql:INSTANCE/name", and the description joins the
                    // instance, state and recovery model with " · ".
                    items.Add(new ApplicationItemDto("sql:" + instance + "/" + name, Kind, name, $"{instance} · {reader.GetString(1)} · {reader.GetString(2)}", reader.GetInt64(3)));
                }
            }
            catch (SqlException ex) { logger.LogWarning(ex, "SQL Server instance {Instance} could not be listed", instance); }
        }
        return items;
    }

    /// <summary>One copy-only full backup of the database; its recovery model is reported with the result.</summary>
    public async Task<AgentResult> BackupAsync(AppSource source, bool full, IArchiveWriter archive, Action<long> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        await using var connection = new SqlConnection(ConnectionString(source.Instance));
        await connection.OpenAsync(cancellationToken);
        // The recovery-model query also serves as an existence check: no row gives null, which
        // stops the backup before any folder is created.
        var recovery = await ScalarAsync<string>(connection, "SELECT recovery_model_desc FROM sys.databases WHERE name = @db", source.Name, cancellationToken)
            ?? throw new InvalidOperationException("appaware.sql-database-missing");
        var dumpFolder = await DefaultBackupFolderAsync(connection, cancellationToken);
        // The working folder is created before the try block, so if WorkFolder throws there is
        // nothing to remove.
        using var work = WorkFolder(dumpFolder, source.Instance);
        var file = Path.Combine(work.FullPath, BackupFile);
        try
        {
            // COPY_ONLY keeps this backup out of the server's differential and log chain. INIT and
            // FORMAT overwrite whatever the file might already hold. The database name and path
            // are parameters, not spliced text.
            await using var backup = new SqlCommand("BACKUP DATABASE @db TO DISK = @path WITH COPY_ONLY, CHECKSUM, INIT, FORMAT, NAME = @label", connection)
            {
                CommandTimeout = 0,   // may exceed any default; the cancellation is the way to stop it
            };
            backup.Parameters.Add("@db", System.Data.SqlDbType.NVarChar, 128).Value = source.Name;
            backup.Parameters.Add("@path", System.Data.SqlDbType.NVarChar, 4000).Value = file;
            backup.Parameters.Add("@label", System.Data.SqlDbType.NVarChar, 128).Value = "GalbeRa Backup";
            await backup.ExecuteNonQueryAsync(cancellationToken);

            // The dump is read back through the SafeFolder by its relative name rather than by the
            // full path given to the server.
            await using var input = work.OpenRead([BackupFile], CopyBuffer);
            await using var output = new ArchiveWriteStream(archive, progress);
            await input.CopyToAsync(output, CopyBuffer, cancellationToken);
            logger.LogInformation("SQL Server database {Database} of {Instance} backed up (copy-only full, {Size} bytes)", source.Name, source.Instance, input.Length);
            // The result reports the kind "bak", the dump length in bytes, and a label ending with
            // the recovery model read above.
            return new AgentResult(source.Name, "bak", input.Length, "Complète (copie) · " + recovery);
        }
        finally
        {
            // The dump file is deleted first, then the folder. Remove only logs a warning if
            // anything is left, so cleanup never hides the original exception.
            work.Delete([BackupFile]);
            Remove(work);
        }
    }

    /// <summary>Writes the received dump, reads its file list, verifies it, then restores it (over the existing files when the database replaces itself).</summary>
    public async Task RestoreAsync(string instance, Stream backup, string original, string target, Action<long> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        await using var connection = new SqlConnection(ConnectionString(instance));
        await connection.OpenAsync(cancellationToken);
        // The dump goes to the backup folder. The data and log folders only receive files that do
        // not reuse a current physical path.
        var backupFolder = await DefaultBackupFolderAsync(connection, cancellationToken);
        var dataFolder = await LocalFolderAsync(connection, "InstanceDefaultDataPath", cancellationToken);
        var logFolder = await LocalFolderAsync(connection, "InstanceDefaultLogPath", cancellationToken);
        // Case is ignored because SQL Server database names normally compare without case.
        var replace = string.Equals(original, target, StringComparison.OrdinalIgnoreCase);
        var exists = await ScalarAsync<int?>(connection, "SELECT 1 FROM sys.databases WHERE name = @db", target, cancellationToken) == 1;
        // With replace and exists, the restore overwrites the database. With replace alone, or
        // with neither, it creates the database. Only a differently named target that already
        // exists is refused.
        if (!replace & exists) throw new InvalidOperationException("appaware.sql-database-exists");   // REPLACE would also silently overwrite a database of another name
        // Free space is checked only when the stream length is known; a non-seekable stream is
        // written without this check.
        if (backup.CanSeek && new DriveInfo(Path.GetPathRoot(backupFolder)!).AvailableFreeSpace < backup.Length) throw new InvalidOperationException("appaware.not-enough-space");

        using var work = WorkFolder(backupFolder, instance);
        var file = Path.Combine(work.FullPath, BackupFile);
        try
        {
            // The inner using block closes the file before SQL Server opens it for FILELISTONLY
            // and VERIFYONLY.
            await using (var output = work.CreateFile([BackupFile], CopyBuffer))
            {
                var buffer = new byte[CopyBuffer];
                long done = 0;
                int read;
                while ((read = await backup.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    // Progress receives the running total, for example 8,388,608 after two full 4
                    // MiB chunks.
                    progress(done);
                }
            }

            // The file list is checked before VERIFYONLY, so a malformed dump is refused without a
            // full checksum pass.
            var files = CheckFiles(await FileListAsync(connection, file, cancellationToken));
            await using (var verify = new SqlCommand("RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM", connection) { CommandTimeout = 0 })
            {
                verify.Parameters.Add("@path", System.Data.SqlDbType.NVarChar, 4000).Value = file;
                await verify.ExecuteNonQueryAsync(cancellationToken);
            }

            // The current layout is read only when an existing database is overwritten; otherwise
            // every file gets a new name.
            var current = replace && exists ? await CurrentFilesAsync(connection, target, cancellationToken) : [];
            await using var restore = new SqlCommand { Connection = connection, CommandTimeout = 0, };
            restore.Parameters.Add("@db", System.Data.SqlDbType.NVarChar, 128).Value = target;
            restore.Parameters.Add("@path", System.Data.SqlDbType.NVarChar, 4000).Value = file;
            var moves = new List<string>();
            for (var i = 0; i < files.Count; i++)
            {
                var f = files[i];
                // A file keeps its current physical path when a file with the same logical name
                // and type exists. Otherwise it gets a new name in the log or data folder. For
                // types D, D, L the names end in .mdf, .ndf and .ldf.
                var destination = current.TryGetValue(f.Logical, out var c) && c.Type == f.Type
                    ? c.Physical
                    : Path.Combine(f.Type == 'L' ? logFolder : dataFolder, NewFileName(target, i, f.Type, files.Take(i).Any(f => f.Type == 'D')));
                // Logical names and paths go in as numbered parameters @l0/@p0, @l1/@p1 and so on,
                // so no file name is ever spliced into the SQL text.
                restore.Parameters.Add($"@l{i}", System.Data.SqlDbType.NVarChar, 128).Value = f.Logical;
                restore.Parameters.Add($"@p{i}", System.Data.SqlDbType.NVarChar, 4000).Value = destination;
                moves.Add($"MOVE @l{i} TO @p{i}");
            }

            // ALTER DATABASE cannot take a variable, so the name is bracketed with QUOTENAME in
            // dynamic SQL. ROLLBACK IMMEDIATE disconnects other sessions and rolls back their open
            // transactions, which lets the restore take exclusive access.
            if (replace && exists) await ExecuteAsync(connection, "DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE'; EXEC sp_executesql @sql", target, cancellationToken);
            try
            {
                // For two files with replace the text becomes "… WITH CHECKSUM, RECOVERY, REPLACE,
                // MOVE @l0 TO @p0, MOVE @l1 TO @p1". RECOVERY leaves the database online
                // afterwards.
                restore.CommandText = "RESTORE DATABASE @db FROM DISK = @path WITH CHECKSUM, RECOVERY" + (replace ? ", REPLACE" : string.Empty) + ", " + string.Join(", ", moves);
                await restore.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                // Whatever the outcome, the restored database must leave single-user mode or everyone stays out.
                if (replace && exists) await ExecuteAsync(connection, "IF DB_ID(@db) IS NOT NULL BEGIN DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET MULTI_USER'; EXEC sp_executesql @sql END", target, CancellationToken.None);
            }

            logger.LogInformation("SQL Server database {Database} restored on {Instance} as {Target}", original, instance, target);
        }
        finally
        {
            // DeleteAll also removes the dump, so no separate file delete is needed here.
            Remove(work);
        }
    }

    /// <summary>The service's virtual account; null when it cannot be resolved.</summary>
    internal static SecurityIdentifier? ServiceSid(string instance)
    {
        try
        {
            // The default instance runs as "NT SERVICE\MSSQLSERVER" and a named one as "NT
            // SERVICE\MSSQL$NAME". Only a failed mapping returns null; other translation errors
            // propagate.
            return new NTAccount("NT SERVICE", instance == "MSSQLSERVER" ? "MSSQLSERVER" : "MSSQL$" + instance).Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }

    /// <summary>The working folder: protected through the folder's own ACL, removed completely afterwards.</summary>
    private SafeFolder WorkFolder(string backupFolder, string instance)
    {
        // An unresolved service account stops the run before anything is written to disk.
        var sid = ServiceSid(instance) ?? throw new InvalidOperationException("appaware.sql-service-unknown");
        var parent = new DirectoryInfo(backupFolder);
        // The predicate accepts the service's own SID as an owner along the path. A refusal is
        // logged and turned into a coded error for the caller.
        try { ProtectedPaths.RequireNoTakeoverUpToRoot(parent, owner => owner == sid); }
        catch (UnauthorizedAccessException ex)
        {
            logger.LogError(ex, "Backup folder {Folder} of SQL Server instance {Instance} is not protected", backupFolder, instance);
            throw new InvalidOperationException("appaware.sql-backup-folder-unsafe");
        }
        // Old folders are purged before the new one is created, so the new folder is never a
        // candidate.
        PurgeLeftovers(parent);
        // The name is "quadenex-" plus 32 lowercase hex digits, exactly the pattern PurgeLeftovers
        // matches.
        return SafeFolder.CreateNew(backupFolder, $"quadenex-{Guid.NewGuid():N}", sid);
    }

    /// <summary>Removes the working folder and everything in it.</summary>
    private void Remove(SafeFolder work)
    {
        if (!work.DeleteAll()) logger.LogWarning("Working folder {Folder} could not be deleted completely", work.FullPath);
    }

    /// <summary>Refuses a file list without data or log file, with other file types, or with bad or duplicate logical names.</summary>
    internal static IReadOnlyList<BackupFile> CheckFiles(IReadOnlyList<BackupFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // The count check runs first, so an empty or oversized list (1 to 256 entries are allowed)
        // and a list lacking a data or log file all give archive-invalid.
        if (files.Count > MaxDatabaseFiles || files.Count == 0
            || !files.Any(f => f.Type == 'D') || !files.Any(f => f.Type == 'L')) throw new InvalidDataException("appaware.archive-invalid");
        // Any other type letter, including the '?' that FileListAsync substitutes, is refused with
        // its own error code.
        if (files.Any(f => f.Type is not ('D' or 'L'))) throw new InvalidOperationException("appaware.sql-file-type-unsupported");
        // Logical names must be 1 to 128 characters and unique ignoring case, because MOVE clauses
        // and CurrentFilesAsync both look files up by logical name.
        if (files.Any(f => f.Logical.Length is 0 or > 128) || files.Select(f => f.Logical).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count) throw new InvalidDataException("appaware.archive-invalid");
        return files;
    }

    /// <param name="secondaryData">Once any primary data file has been kept or named: every later .mdf is a secondary file (SQL Server's own convention).</param>
    internal static string NewFileName(string database, int index, char type, bool secondaryData)
    {
        // The first 64 characters are kept, and anything but ASCII letters, digits, '-' and '_'
        // becomes '_'. For example, "Sales EU" becomes "Sales_EU".
        var safe = new string([.. database.Take(64).Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_')]);
        var extension = type == 'L' ? ".ldf" : secondaryData ? ".ndf" : ".mdf";
        // An empty result falls back to "db". Eight random hex digits keep new names from
        // colliding with files already present, giving names like "Sales_EU_0_<8 hex>.mdf".
        return FormattableString.Invariant($"{(safe.Length == 0 ? "db" : safe)}_{index}_") + Guid.NewGuid().ToString("N")[..8] + extension;
    }

    /// <summary>A local drive folder as SQL Server reports it, not an extended-length or UNC path.</summary>
    internal static bool IsLocalFolder(string folder) => folder.Length > 3 && char.IsAsciiLetter(folder[0]) && folder[1] == ':' && folder[2] == '\\' && Path.IsPathFullyQualified(folder);

    /// <summary>The database's file layout: current, read once before anything is restored onto them.</summary>
    private static async Task<Dictionary<string, (char Type, string Physical)>> CurrentFilesAsync(SqlConnection connection, string database, CancellationToken cancellationToken)
    {
        // Type 0 rows are data files and type 1 rows are log files; other file types are not
        // returned.
        await using var command = new SqlCommand("SELECT name, physical_name, type FROM sys.master_files WHERE database_id = DB_ID(@db) AND type IN (0, 1)", connection);
        command.Parameters.Add("@db", System.Data.SqlDbType.NVarChar, 128).Value = database;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Keys ignore case to match the case-insensitive uniqueness rule in CheckFiles.
        var files = new Dictionary<string, (char, string)>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken)) files[reader.GetString(0)] = ((reader.GetByte(2) == 1 ? 'L' : 'D'), reader.GetString(1));
        return files;
    }

    /// <summary>One of the instance's default folders; a value that is not a local folder is refused.</summary>
    private static async Task<string> LocalFolderAsync(SqlConnection connection, string property, CancellationToken cancellationToken)
    {
        // The property name is passed as a parameter, so one method serves both the data and the
        // log default.
        await using var command = new SqlCommand("SELECT CAST(SERVERPROPERTY(@property) AS nvarchar(4000))", connection);
        command.Parameters.Add("@property", System.Data.SqlDbType.NVarChar, 128).Value = property;
        // A NULL property arrives as DBNull, which is not a string, so it is refused like a
        // non-local path.
        return await command.ExecuteScalarAsync(cancellationToken) is string folder && IsLocalFolder(folder) ? folder : throw new InvalidOperationException("appaware.sql-no-data-folder");
    }

    /// <summary>
    /// Reads the instance's default backup folder under the same local-path rule as
    /// LocalFolderAsync.
    /// </summary>
    private static async Task<string> DefaultBackupFolderAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000))", connection);
        return await command.ExecuteScalarAsync(cancellationToken) is string folder && IsLocalFolder(folder) ? folder : throw new InvalidOperationException("appaware.sql-no-backup-folder");
    }

    /// <summary>The logical names and file types of RESTORE FILELISTONLY.</summary>
    private static async Task<List<BackupFile>> FileListAsync(SqlConnection connection, string file, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @path", connection);
        command.Parameters.Add("@path", System.Data.SqlDbType.NVarChar, 4000).Value = file;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var files = new List<BackupFile>();
        while (files.Count <= MaxDatabaseFiles && await reader.ReadAsync(cancellationToken))   // one past the limit is enough for the list to be refused
        {
            // Columns are read by name. A Type value that is not exactly one character becomes
            // '?', which CheckFiles refuses.
            var type = reader.GetString(reader.GetOrdinal("Type"));
            files.Add(new BackupFile(reader.GetString(reader.GetOrdinal("LogicalName")), type.Length == 1 ? type[0] : '?'));
        }
        return files;
    }

    private static async Task<T?> ScalarAsync<T>(SqlConnection connection, string sql, string database, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.Add("@db", System.Data.SqlDbType.NVarChar, 128).Value = database;
        return await command.ExecuteScalarAsync(cancellationToken) is { } value and not DBNull ? (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture) : default;
    }

    /// <summary>
    /// The 300-second timeout bounds the single-user and multi-user statements, unlike the untimed
    /// backup and restore commands.
    /// </summary>
    private static async Task ExecuteAsync(SqlConnection connection, string sql, string database, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(sql, connection)
        {
            CommandTimeout = 300,
        };
        command.Parameters.Add("@db", System.Data.SqlDbType.NVarChar, 128).Value = database;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private void PurgeLeftovers(DirectoryInfo folder)
    {
        try
        {
            // The wildcard only narrows the listing; the regex below requires the exact generated
            // form.
            foreach (var leftover in folder.EnumerateDirectories("quadenex-*"))
            {
                // A folder is deleted only if it has the exact generated name, is older than 12
                // hours, is not a junction or symbolic link, and has an owner ProtectedPaths
                // accepts.
                if (Regex.IsMatch(leftover.Name, "^quadenex-[0-9a-f]{32}$") && DateTime.UtcNow - leftover.CreationTimeUtc > Leftover
                    && !leftover.Attributes.HasFlag(FileAttributes.ReparsePoint) && ProtectedPaths.IsTrustedOwner(ProtectedPaths.Owner(leftover)))
                {
                    logger.LogWarning("Working folder {Folder} left by an interrupted run is deleted", leftover.FullName);
                    leftover.Delete(true);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An I/O or access error ends the purge with a warning; the caller goes on to create
            // its own folder.
            logger.LogWarning(ex, "Backup folder {Folder} could not be cleaned", folder.FullName);
        }
    }
}
