/*
 * Opens a snapshot for restore. It takes access to the target under a label naming the snapshot,
 * finds the snapshot in the server's listing by its Unix time, and resolves a key from the listed
 * fingerprint. It then opens a reader session and hands that reader, the API client and the access
 * together to OwnedReader.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Pbs.Api;
using GalbeRa.Backup.Modules.Pbs.Crypto;
using GalbeRa.Backup.Modules.Pbs.Protocol;

namespace GalbeRa.Backup.Modules.Pbs;

public sealed partial class PbsRepository
{
    /// <summary>
    /// Opens a snapshot for reading. The snapshot listing tells which key encrypted it; that key must be one of
    /// the job's, not retired at the snapshot's time, and unlocked for the caller.
    /// </summary>
    public async Task<IBackupReader> OpenSnapshotAsync(
        BackupTarget target,
        SnapshotReference snapshot,
        JobKeys keys,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(keys);
        // Access is taken first, so the catch below can release it on any later failure.
        IAsyncDisposable access = await OpenAccessAsync(target, "restore: " + snapshot.Id, cancellationToken);
        PbsApiClient? api = null;
        try
        {
            var connection = await m_connections.CreateAsync(target, null, cancellationToken);
            api = new PbsApiClient(connection);
            // The listing is requested by type and id and then matched by Unix time. No match
            // fails with the key pbs.snapshot.unknown before any reader opens.
            var listed = (await api.ListSnapshotsAsync(snapshot.Type, snapshot.Id, cancellationToken))
                .FirstOrDefault(s => s.Snapshot.UnixTime == snapshot.UnixTime)
                ?? throw new InvalidOperationException("pbs.snapshot.unknown");
            // A listing without a fingerprint gives no key. With a fingerprint, FindKeyAsync also
            // receives the snapshot's time.
            CryptConfig? crypt = listed.KeyFingerprint is { } fingerprint
                ? await FindKeyAsync(fingerprint, keys, snapshot.Time, cancellationToken)
                : null;
            // outbound follows whether a key was found, so a found key obliges the manifest to
            // name it and carry its signature.
            var reader = await PbsBackupReader.OpenAsync(
                connection, api, snapshot, crypt, outbound: crypt is not null, cancellationToken);
            return new OwnedReader(reader, api, access);
        }
        catch
        {
            // Only failure paths dispose here. On success the client and access go to OwnedReader.
            api?.Dispose();
            await access.DisposeAsync();
            throw;
        }
    }
}
