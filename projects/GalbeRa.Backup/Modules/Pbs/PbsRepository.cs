/*
 * Implements the backup repository contract against a remote datastore. Each operation first opens
 * target network access, or a no-op handle when no access service is given, then builds a
 * connection through the factory and wraps it in an API client. Starting a backup resolves and
 * loads a client-side key when required, optionally wraps it into an envelope that is uploaded
 * with the session, and returns a writer that owns the session, client and access handle and
 * disposes them together. Listing and forget operations keep their access handle and client only
 * for the length of a single call. Raw key material read from the key store is zeroed once the
 * crypt configuration has been built from it.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Domain.Keys;
using GalbeRa.Backup.Modules.Pbs.Api;
using GalbeRa.Backup.Modules.Pbs.Crypto;
using GalbeRa.Backup.Modules.Pbs.Protocol;

namespace GalbeRa.Backup.Modules.Pbs;

/// <summary>
/// The Proxmox Backup Server side of <see cref="IBackupRepository"/>, built on top of
/// <see cref="PbsConnectionFactory"/>.
/// </summary>
public sealed partial class PbsRepository : IBackupRepository
{
    /// <summary>
    /// Shared by every operation; each call creates its own connection from it.
    /// </summary>
    private readonly PbsConnectionFactory m_connections;
    private readonly IEncryptionKeyStore m_keys;
    /// <summary>
    /// Optional; when null, encrypted backups get no master key envelope.
    /// </summary>
    private readonly IServiceSettingsStore? m_settings;
    /// <summary>
    /// Optional; when null, OpenAccessAsync hands out the shared no-op DirectAccess instead of
    /// opening target access.
    /// </summary>
    private readonly ITargetNetworkAccess? m_network;

    public PbsRepository(
        PbsConnectionFactory connections,
        IEncryptionKeyStore keys,
        IServiceSettingsStore? settings = null,
        ITargetNetworkAccess? network = null)
    {
        m_connections = connections;
        m_keys = keys;
        m_settings = settings;
        m_network = network;
    }

    /// <summary>
    /// Key checks run before any network access is opened, so a missing, unknown or unusable key
    /// fails with nothing to clean up. After that, until the writer is returned, any failure
    /// disposes the API client and the access handle before rethrowing. Once the writer is
    /// returned, it owns them.
    /// </summary>
    public async Task<IBackupWriter> BeginBackupAsync(
        BackupTarget target,
        SnapshotReference snapshot,
        JobOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(snapshot);

        CryptConfig? crypt = null;
        byte[]? envelope = null;
        if (options.Encryption == EncryptionMode.ClientSide)
        {
            // Client-side encryption without a key id is rejected rather than falling back to an
            // unencrypted backup.
            if (options.EncryptionKeyId is not { } keyId)
            {
                throw new InvalidOperationException("pbs.key.required");
            }

            var key = await m_keys.GetAsync(keyId, cancellationToken)
                ?? throw new InvalidOperationException("pbs.key.unknown");
            if (!key.IsUsable)
            {
                throw new InvalidOperationException("pbs.key.not-exported");
            }

            // ReadMaterialAsync can still return null after GetAsync succeeded; that case is
            // reported as an unknown key too.
            var material = await m_keys.ReadMaterialAsync(keyId, cancellationToken)
                ?? throw new InvalidOperationException("pbs.key.unknown");
            try
            {
                crypt = new CryptConfig(material);
                // The envelope is wrapped with the snapshot time. It stays null without a settings
                // store, so the upload step below is then skipped.
                envelope = m_settings is null
                    ? null
                    : await MasterKey.WrapAsync(m_settings, material, snapshot.Time, cancellationToken);
            }
            finally
            {
                // Clears the raw key bytes whether building the config and envelope succeeded or
                // threw.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(material);
            }
        }

        // The purpose string tags the access with the snapshot id, for example "backup: " followed
        // by that id.
        IAsyncDisposable access = await OpenAccessAsync(target, "backup: " + snapshot.Id, cancellationToken);
        PbsApiClient? api = null;
        try
        {
            var connection = await m_connections.CreateAsync(target, null, cancellationToken);
            api = new PbsApiClient(connection);
            var session = await PbsBackupSession.StartAsync(
                connection, api, snapshot, crypt, options, cancellationToken);
            if (envelope is not null)
            {
                try
                {
                    await session.UploadMasterKeyEnvelopeAsync(envelope, cancellationToken);
                }
                catch
                {
                    // The session is disposed here because the outer catch only releases the
                    // client and the access handle.
                    await session.DisposeAsync();
                    throw;
                }
            }

            // The delegate opens the previous snapshot lazily, only when the caller asks through
            // OpenPreviousAsync. It reuses this connection with its own API client and passes null
            // as access, so disposing the reader never disposes the writer's access handle.
            return new OwnedWriter(session, api, access, async token =>
            {
                var previous = session.Previous;
                if (previous is null)
                {
                    // With no previous snapshot in the session, the caller gets null and has
                    // nothing to reuse.
                    return null;
                }

                var readerApi = new PbsApiClient(connection);
                try
                {
                    var reader = await PbsBackupReader.OpenAsync(
                        connection, readerApi, previous, crypt, outbound: crypt is not null, token);
                    return new OwnedReader(reader, readerApi, null);
                }
                catch
                {
                    // If opening fails, only the reader's own client is released; the connection
                    // and the writer stay usable.
                    readerApi.Dispose();
                    throw;
                }
            });
        }
        catch
        {
            api?.Dispose();
            await access.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Entries whose Snapshot is null are dropped, so the list can be shorter than what the server
    /// returns. Access and client are released when the method returns.
    /// </summary>
    public async Task<IReadOnlyList<SnapshotReference>> ListSnapshotsAsync(
        BackupTarget target, string backupType, string backupId, CancellationToken cancellationToken)
    {
        await using var access = await OpenAccessAsync(target, "snapshots: " + backupId, cancellationToken);
        var connection = await m_connections.CreateAsync(target, null, cancellationToken);
        using var api = new PbsApiClient(connection);
        var snapshots = new List<SnapshotReference>();
        snapshots.AddRange((await api.ListSnapshotsAsync(backupType, backupId, cancellationToken))
            .Where(static s => s.Snapshot is not null)
            .Select(static s => s.Snapshot!));
        return snapshots;
    }

    /// <summary>
    /// Uses the same filtering as ListSnapshotsAsync. VerifyState is compared case-insensitively
    /// with "failed", so "FAILED" marks a failure, while any other value, including null, counts as
    /// not failed.
    /// </summary>
    public async Task<IReadOnlyList<ListedSnapshot>> ListSnapshotDetailsAsync(
        BackupTarget target, string backupType, string backupId, CancellationToken cancellationToken)
    {
        await using var access = await OpenAccessAsync(target, "snapshots: " + backupId, cancellationToken);
        var connection = await m_connections.CreateAsync(target, null, cancellationToken);
        using var api = new PbsApiClient(connection);
        var snapshots = new List<ListedSnapshot>();
        snapshots.AddRange((await api.ListSnapshotsAsync(backupType, backupId, cancellationToken))
            .Where(static s => s.Snapshot is not null)
            .Select(static s => new ListedSnapshot(
                s.Snapshot!, s.IsProtected, string.Equals(s.VerifyState, "failed", StringComparison.OrdinalIgnoreCase))));
        return snapshots;
    }

    /// <summary>
    /// The snapshot is checked for null before any access is opened, and the access is tagged
    /// "prune: " plus the snapshot id.
    /// </summary>
    public async Task ForgetAsync(BackupTarget target, SnapshotReference snapshot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        await using var access = await OpenAccessAsync(target, "prune: " + snapshot.Id, cancellationToken);
        var connection = await m_connections.CreateAsync(target, null, cancellationToken);
        using var api = new PbsApiClient(connection);
        await api.ForgetAsync(snapshot, cancellationToken);
    }

    /// <summary>
    /// A null target throws here, so every public method rejects it before touching the network.
    /// </summary>
    private Task<IAsyncDisposable> OpenAccessAsync(BackupTarget target, string purpose, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        return m_network is not null
            ? m_network.OpenAsync(target.Id, purpose, cancellationToken)
            : Task.FromResult<IAsyncDisposable>(DirectAccess.Instance);
    }

    /// <summary>
    /// Builds a crypt config from stored key material by id and zeroes the bytes even if the
    /// constructor throws. Missing material is reported as an unknown key.
    /// </summary>
    private async Task<CryptConfig> LoadKeyAsync(Guid id, CancellationToken cancellationToken)
    {
        var material = await m_keys.ReadMaterialAsync(id, cancellationToken)
            ?? throw new InvalidOperationException("pbs.key.unknown");
        try
        {
            return new CryptConfig(material);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(material);
        }
    }

    /// <summary>
    /// Finds, among the keys referenced by the owning job, the one whose fingerprint
    /// matches, and loads it for reading.
    /// </summary>
    private async Task<CryptConfig> FindKeyAsync(
        string fingerprint, JobKeys jobKeys, DateTimeOffset snapshotTime, CancellationToken cancellationToken)
    {
        // A key must match the fingerprint exactly and also belong to the job's key set, so a
        // matching key from another job is not picked.
        var key = (await m_keys.ListAsync(cancellationToken))
            .FirstOrDefault(k => k.Fingerprint == fingerprint && jobKeys.All.Contains(k.Id))
            ?? throw new System.Security.Cryptography.CryptographicException("pbs.key.missing-for-snapshot");
        // A key the job marks as retired at the snapshot's time is refused even though it matched.
        if (jobKeys.IsRetiredAt(key.Id, snapshotTime))
        {
            throw new System.Security.Cryptography.CryptographicException("pbs.key.retired-for-snapshot");
        }

        // The lock check runs after matching and retirement, so a locked key fails with
        // InvalidOperationException rather than CryptographicException.
        return await LoadKeyAsync(RequireUnlocked(jobKeys, key.Id), cancellationToken);
    }

    /// <summary>
    /// Fails on a key that this session has not unlocked.
    /// </summary>
    private static Guid RequireUnlocked(JobKeys jobKeys, Guid keyId) =>
        jobKeys.Unlocked is null || jobKeys.Unlocked.Contains(keyId)
            ? keyId
            : throw new InvalidOperationException("pbs.key-locked");

    /// <summary>
    /// Forwards all writing to the session. Disposal releases the session, then the client, then
    /// the access handle, the reverse of creation order.
    /// </summary>
    private sealed class OwnedWriter(
        PbsBackupSession session,
        PbsApiClient api,
        IAsyncDisposable access,
        Func<CancellationToken, Task<IBackupReader?>> previous) : IBackupWriter
    {
        public Task<IBackupReader?> OpenPreviousAsync(CancellationToken cancellationToken)
            => previous(cancellationToken);

        public long BytesSent => session.BytesSent;

        public Task<IArchiveWriter> CreateDynamicArchiveAsync(string archiveName, CancellationToken cancellationToken)
            => session.CreateDynamicArchiveAsync(archiveName, cancellationToken);

        public Task<IArchiveWriter> CreateFixedArchiveAsync(string archiveName, long size, CancellationToken cancellationToken)
            => session.CreateFixedArchiveAsync(archiveName, size, cancellationToken);

        public Task UploadBlobAsync(string fileName, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
            => session.UploadBlobAsync(fileName, content, cancellationToken);

        public Task FinishAsync(CancellationToken cancellationToken)
            => session.FinishAsync(cancellationToken);

        public async ValueTask DisposeAsync()
        {
            await session.DisposeAsync();
            api.Dispose();
            await access.DisposeAsync();
        }
    }

    /// <summary>
    /// Access is null when the reader shares the writer's connection, so disposal then skips it.
    /// </summary>
    private sealed class OwnedReader(PbsBackupReader reader, PbsApiClient api, IAsyncDisposable? access) : IBackupReader
    {
        public Task<Stream> OpenArchiveAsync(string archiveName, CancellationToken cancellationToken)
            => reader.OpenArchiveAsync(archiveName, cancellationToken);

        public Task<ReadOnlyMemory<byte>> DownloadBlobAsync(string fileName, CancellationToken cancellationToken)
            => reader.DownloadBlobAsync(fileName, cancellationToken);

        public bool Contains(string fileName) => reader.Contains(fileName);

        public async ValueTask DisposeAsync()
        {
            await reader.DisposeAsync();
            api.Dispose();
            if (access is not null)
            {
                await access.DisposeAsync();
            }
        }
    }

    /// <summary>Stands in when no target network access service is configured.</summary>
    private sealed class DirectAccess : IAsyncDisposable
    {
        /// <summary>
        /// A single shared instance; disposing it does nothing, so it can be disposed any number of
        /// times.
        /// </summary>
        public static DirectAccess Instance { get; } = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
