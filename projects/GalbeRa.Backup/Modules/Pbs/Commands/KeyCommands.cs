/*
 * Exposes the encryption-key library and per-job key unlocking as named IPC commands, each
 * registered with a required permission and a handler delegate. Handlers resolve their stores from
 * the provider they are given, validate the request, and either return a DTO or throw
 * IpcInvalidRequestException carrying a message key. Raw key bytes are wiped in a finally block
 * once a handler has used them. Unlock state lives in the KeyUnlocks service and is looked up by
 * the caller's SID, so lock-state, unlock and forget all act on the same per-caller record.
 * Creating, importing, repairing, exporting and deleting keys, and unlock outcomes, are logged
 * through Audit.
 */
using System.Security.Cryptography;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Keys;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Pbs.Crypto;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Pbs.Commands;

/// <summary>IPC handlers for the encryption-key library and for unlocking a
/// job's key.</summary>
internal static class KeyCommands
{
    // Longer passphrases are refused on length alone, before any key
    // derivation is attempted.
    private const int MaxPassphraseLength = 1024;

    /// <summary>
    /// Adds one singleton handler per command name, nine in all. Listing keys and forgetting
    /// unlocks are registered with Permission.None, while the library changes need Configure.
    /// </summary>
    public static void Add(IServiceCollection services)
    {
        Register(services, "pbs.keys.list", Permission.None, ListAsync);
        Register(services, "pbs.keys.create", Permission.Configure, CreateAsync);
        Register(services, "pbs.keys.import", Permission.Configure, ImportAsync);
        Register(services, "pbs.keys.export", Permission.Configure, ExportAsync);
        Register(services, "pbs.keys.confirm-export", Permission.Configure, ConfirmAsync);
        Register(services, "pbs.keys.delete", Permission.Configure, DeleteAsync);
        // Lock-state and unlock share ExecuteRestore, since unlocking is what lets restores read
        // encrypted snapshots.
        Register(services, "pbs.keys.lock-state", Permission.ExecuteRestore, LockStateAsync);
        Register(services, "pbs.keys.unlock", Permission.ExecuteRestore, UnlockAsync);
        Register(services, "pbs.keys.forget", Permission.None, ForgetAsync);
    }

    // Reports whether the job's current key is unlocked for this caller, and
    // how many attempts are left before a pause.
    private static async Task<object?> LockStateAsync(
        IServiceProvider services,
        IpcCommandContext context,
        CancellationToken cancellationToken)
    {
        var request = context.Read<KeyLockRequest>();
        var job = await EncryptedJobAsync(services, request.JobId, cancellationToken);
        var unlocks = services.GetRequiredService<KeyUnlocks>();
        var sid = context.Caller.Sid;
        if (job.Options.Encryption != EncryptionMode.Gcm
            || job.Options.EncryptionKeyId is not { } keyId)
        {
            // Without GCM encryption or a current key id there is nothing to unlock. The reply
            // keeps the encrypted shape: the slot that otherwise says whether an unlock is in
            // force is true, and attempts show five.
            return new KeyLockStateDto(false, true, null, null, null, 5, null);
        }

        var key = await services.GetRequiredService<IEncryptionKeyStore>()
            .GetAsync(keyId, cancellationToken);
        // The expiry is looked up by key id, while attempts left and any pause are looked up by
        // job id.
        var expires = unlocks.ExpiresAt(sid, keyId);
        return new KeyLockStateDto(
            true, expires is not null, key?.Name, key?.Fingerprint, expires,
            unlocks.AttemptsLeft(sid, job.Id),
            unlocks.PausedUntil(sid, job.Id));
    }

    // Tries the job's current key and every key it used before, and grants
    // whichever opens. A wrong passphrase counts against the caller; after too
    // many, further attempts are paused.
    private static async Task<object?> UnlockAsync(
        IServiceProvider services,
        IpcCommandContext context,
        CancellationToken cancellationToken)
    {
        var request = context.Read<KeyUnlockRequest>();
        var job = await EncryptedJobAsync(services, request.JobId, cancellationToken);
        var unlocks = services.GetRequiredService<KeyUnlocks>();
        var sid = context.Caller.Sid;
        if (job.Options.Encryption != EncryptionMode.Gcm
            || job.Options.EncryptionKeyId is not { } current)
        {
            return new KeyUnlockResult(true, 5, null, null);
        }

        // The pause is checked before any passphrase is tried, so no key derivation runs and no
        // further failure is recorded while paused. The reply shows zero attempts and when the
        // pause ends.
        if (unlocks.PausedUntil(sid, job.Id) is { } paused)
        {
            Audit(services, context, "unlock refused (pause after wrong passphrases)", job.Name);
            return new KeyUnlockResult(false, 0, paused, null);
        }

        var store = services.GetRequiredService<IEncryptionKeyStore>();
        var opened = new List<Guid>();
        // An empty or over-long passphrase tries no key and falls through to the failure branch,
        // so it counts as a wrong passphrase.
        if (!string.IsNullOrEmpty(request.Passphrase)
            && request.Passphrase.Length <= MaxPassphraseLength)
        {
            // The current key is tried first, then earlier ones, with duplicates removed. For
            // example, current A with previous [B, A] tries A, then B. Ids missing from the store
            // are skipped, and every candidate is tried even after one opens.
            foreach (var id in new[] { current }.Concat(job.Options.PreviousKeyIds).Distinct())
            {
                var key = await store.GetAsync(id, cancellationToken);
                if (key is not null && await OpensAsync(
                    store, key, request.Passphrase, cancellationToken))
                {
                    opened.Add(id);
                }
            }
        }

        if (opened.Count == 0)
        {
            // Fail records the wrong attempt and returns the attempts left together with the time
            // a retry is allowed, if any.
            var (left, retryAt) = unlocks.Fail(sid, job.Id);
            Audit(services, context, "unlock refused (wrong passphrase)", job.Name);
            return new KeyUnlockResult(false, left, retryAt, null);
        }

        // Every key that opened is granted here, including earlier keys, before checking whether
        // the current key was among them.
        var expires = unlocks.Unlock(sid, job.Id, opened);
        Audit(services, context, "unlocked for 15 minutes", job.Name);
        // If only earlier keys opened, their grant stands, but the reply reports failure with the
        // current attempts left and no expiry, because the job's current key is still locked. No
        // failure is recorded in that case.
        return opened.Contains(current)
            ? new KeyUnlockResult(true, 5, null, expires)
            : new KeyUnlockResult(false, unlocks.AttemptsLeft(sid, job.Id), null, null);
    }

    private static Task<object?> ForgetAsync(
        IServiceProvider services,
        IpcCommandContext context,
        CancellationToken cancellationToken)
    {
        // Clears whatever KeyUnlocks holds for this caller's SID, not just one job's unlocks.
        services.GetRequiredService<KeyUnlocks>().Forget(context.Caller.Sid);
        return Task.FromResult<object?>(null);
    }

    /// <summary>
    /// Loads the job or throws job-unknown. It does not check the encryption mode; callers do that
    /// themselves.
    /// </summary>
    private static async Task<BackupJob> EncryptedJobAsync(
        IServiceProvider services,
        Guid jobId,
        CancellationToken cancellationToken) =>
        await services.GetRequiredService<IJobStore>().GetAsync(jobId, cancellationToken)
        ?? throw new IpcInvalidRequestException("pbs.job-unknown");

    // Whether the key's stored file opens under this passphrase and yields the
    // key with the recorded fingerprint.
    private static async Task<bool> OpensAsync(
        IEncryptionKeyStore store,
        EncryptionKey key,
        string passphrase,
        CancellationToken cancellationToken)
    {
        byte[]? material = null;
        try
        {
            // A key with no stored file cannot open, and no derivation is attempted.
            var keyFile = await store.ReadKeyFileAsync(key.Id, cancellationToken);
            if (keyFile is null)
            {
                return false;
            }

            material = KeyFile.Open(keyFile, passphrase);
            // Decrypting is not enough: the material must also produce the recorded fingerprint. A
            // file that opens to different key bytes therefore does not count.
            return new CryptConfig(material).FingerprintText == key.Fingerprint;
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
            or InvalidDataException or System.Text.Json.JsonException
            or FormatException or ArgumentException)
        {
            // Parse and decryption failures all mean the key did not open. Any other exception
            // type propagates to the caller.
            return false;
        }
        finally
        {
            if (material is not null)
            {
                // The material is wiped whether the fingerprint matched, failed, or the comparison
                // threw.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(material);
            }
        }
    }

    private static void Register(
        IServiceCollection services,
        string command,
        Permission permission,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
    {
        // The factory runs when the handler is resolved. Each handler keeps the scope factory and
        // its run delegate, which later receives a provider to resolve stores from.
        services.AddSingleton<IIpcCommandHandler>(sp => new PbsCommand(
            command, permission, sp.GetRequiredService<IServiceScopeFactory>(), run));
    }

    // Carries which KDF and cost protect the key's file, when the file can be
    // read.
    private static EncryptionKeyDto ToDto(
        EncryptionKey key, IReadOnlyList<BackupJob> jobs, string? keyFile) => new(
        key.Id, key.Name, key.Fingerprint, key.CreatedUtc, key.CreatedBy,
        key.ExportedUtc, key.IsUsable,
        jobs.Count(j => j.Options.EncryptionKeyId == key.Id
            || j.Options.PreviousKeyIds.Contains(key.Id)))
    {
        // A job counts once toward usage whether it uses the key now or lists it among previous
        // keys. The protection details are parsed from the file for each of the two properties.
        // They fall back to no scheme and cost 0 when the file is missing or Protection returns
        // null.
        Kdf = keyFile is null ? null : KeyFile.Protection(keyFile)?.Scheme,
        KdfCost = keyFile is null ? 0 : KeyFile.Protection(keyFile)?.Cost ?? 0,
    };

    private static async Task<string?> ReadableKeyFileAsync(
        IEncryptionKeyStore store, Guid id, CancellationToken cancellationToken)
    {
        try
        {
            // Only CryptographicException becomes null here. Other failures propagate and fail the
            // whole call.
            return await store.ReadKeyFileAsync(id, cancellationToken);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // The stored file cannot be read back: the row still lists,
            // without protection details, so the operator sees it and can
            // import the key again.
            return null;
        }
    }

    private static async Task<object?> ListAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        // Jobs are loaded once and reused for every key's usage count.
        var jobs = await services.GetRequiredService<IJobStore>().ListAsync(cancellationToken);
        var keys = await services.GetRequiredService<IEncryptionKeyStore>().ListAsync(cancellationToken);
        var store = services.GetRequiredService<IEncryptionKeyStore>();
        var result = new List<EncryptionKeyDto>();
        foreach (var key in keys)
        {
            var keyFile = await ReadableKeyFileAsync(store, key.Id, cancellationToken);
            result.Add(ToDto(key, jobs, keyFile));
        }

        return result;
    }

    private static async Task<object?> CreateAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<KeyCreateRequest>();
        // The name and passphrase are checked before any material is generated, so a refused
        // request never creates a key.
        await CheckNameAsync(services, request.Name, cancellationToken);
        CheckNewPassphrase(request.Passphrase);

        // The requested strength picks the KDF cost the key file is protected
        // with.
        var cost = request.Strength switch
        {
            "Normal" => 65536,
            "Strong" or "" or null => 131072,
            "VeryStrong" => 262144,
            _ => throw new IpcInvalidRequestException("invalid-request"),
        };
        // A new key leaves ExportedUtc unset. It counts as not exported until confirm-export, even
        // though the file and paper key are returned right away. The empty job list gives a usage
        // count of 0.
        var now = services.GetRequiredService<TimeProvider>().GetUtcNow();
        var material = KeyFile.GenerateKey();
        try
        {
            var keyFile = KeyFile.Protect(material, request.Passphrase, request.Hint, now, cost);
            var key = new EncryptionKey
            {
                Name = request.Name.Trim(),
                Fingerprint = new CryptConfig(material).FingerprintText,
                CreatedUtc = now,
                CreatedBy = context.Caller.Name,
                ProtectedKeyFile = keyFile,
            };
            await services.GetRequiredService<IEncryptionKeyStore>().AddAsync(key, material, cancellationToken);
            Audit(services, context, "created", key.Name);
            return new KeyExportResult(ToDto(key, [], keyFile), keyFile, KeyFile.PaperKey(keyFile, key.Name));
        }
        finally
        {
            // The raw key is wiped whether storing succeeded or threw.
            CryptographicOperations.ZeroMemory(material);
        }
    }

    private static async Task<object?> ImportAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        // Import needs only 5 characters where creating a key needs 12.
        var request = context.Read<KeyImportRequest>();

        // A too-short passphrase is refused before any key derivation is
        // attempted.
        CheckPassphrase(request.Passphrase);

        // A paper key is turned back into the key file it was printed from.
        var keyFile = request.KeyFile.Contains("-----BEGIN PROXMOX BACKUP KEY-----", StringComparison.Ordinal)
            ? KeyFile.FromPaperKey(request.KeyFile)
            : request.KeyFile;
        byte[] material;
        try
        {
            // Only a passphrase-protected file is accepted.
            if (!KeyFile.IsPassphraseProtected(keyFile))
            {
                throw new IpcInvalidRequestException("pbs.key.not-protected");
            }

            // A CryptographicException from Open is reported as a wrong passphrase, while parse
            // errors are reported as an invalid file.
            material = KeyFile.Open(keyFile, request.Passphrase);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new IpcInvalidRequestException("pbs.key.wrong-passphrase");
        }
        catch (Exception e) when (e is InvalidDataException
            or System.Text.Json.JsonException or FormatException or NullReferenceException)
        {
            throw new IpcInvalidRequestException("pbs.key.file-invalid");
        }

        try
        {
            var store = services.GetRequiredService<IEncryptionKeyStore>();
            var fingerprint = new CryptConfig(material).FingerprintText;
            // Duplicates are found by fingerprint, not by name, so the same key under a different
            // name is still recognised.
            var existing = (await store.ListAsync(cancellationToken))
                .FirstOrDefault(k => k.Fingerprint == fingerprint);
            if (existing is not null)
            {
                // Already known. If its stored material still reads back the
                // import has nothing to do; otherwise the import repairs it.
                if (await IsReadableAsync(store, existing.Id, cancellationToken))
                {
                    throw new IpcInvalidRequestException("pbs.key.already-exists");
                }

                // Repair replaces the stored material and file of the existing row. The request's
                // name is neither checked nor applied, and the reply keeps the existing name.
                await store.RepairAsync(existing.Id, material, keyFile, cancellationToken);
                Audit(services, context, "repaired", existing.Name);
                return ToDto(existing, await services.GetRequiredService<IJobStore>()
                    .ListAsync(cancellationToken), keyFile);
            }

            // The name is validated only for genuinely new keys, after the fingerprint lookup.
            await CheckNameAsync(services, request.Name, cancellationToken);
            var now = services.GetRequiredService<TimeProvider>().GetUtcNow();
            var key = new EncryptionKey
            {
                Name = request.Name.Trim(),
                Fingerprint = fingerprint,
                CreatedUtc = now,
                CreatedBy = context.Caller.Name,
                ProtectedKeyFile = keyFile,
                ExportedUtc = now,
            };
            // An imported key is stamped as exported at import time, since the caller already
            // holds its file.
            await store.AddAsync(key, material, cancellationToken);
            Audit(services, context, "imported", key.Name);
            return ToDto(key, [], keyFile);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
        }
    }

    private static async Task<object?> ExportAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var id = context.Read<IdRequest>().Id;
        var store = services.GetRequiredService<IEncryptionKeyStore>();
        // A missing row and a missing file both report the key as unknown.
        var key = await store.GetAsync(id, cancellationToken)
            ?? throw new IpcInvalidRequestException("pbs.key.unknown");
        var keyFile = await store.ReadKeyFileAsync(id, cancellationToken)
            ?? throw new IpcInvalidRequestException("pbs.key.unknown");
        var jobs = await services.GetRequiredService<IJobStore>().ListAsync(cancellationToken);
        // Export does not stamp ExportedUtc. Only confirm-export does, so a key counts as exported
        // only once the client confirms.
        Audit(services, context, "exported", key.Name);
        return new KeyExportResult(ToDto(key, jobs, keyFile), keyFile, KeyFile.PaperKey(keyFile, key.Name));
    }

    private static async Task<object?> ConfirmAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var id = context.Read<IdRequest>().Id;
        var store = services.GetRequiredService<IEncryptionKeyStore>();
        var key = await store.GetAsync(id, cancellationToken)
            ?? throw new IpcInvalidRequestException("pbs.key.unknown");
        // Confirming again overwrites the stamp with the current time.
        key.ExportedUtc = services.GetRequiredService<TimeProvider>().GetUtcNow();
        await store.UpdateAsync(key, cancellationToken);
        var jobs = await services.GetRequiredService<IJobStore>().ListAsync(cancellationToken);
        return ToDto(key, jobs, await ReadableKeyFileAsync(store, id, cancellationToken));
    }

    private static async Task<object?> DeleteAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<IdRequest>();
        // A key a job still uses, now or for earlier snapshots, cannot go.
        if ((await services.GetRequiredService<IJobStore>().ListAsync(cancellationToken)).Any(
            j => j.Options.EncryptionKeyId == request.Id
                || j.Options.PreviousKeyIds.Contains(request.Id)))
        {
            throw new IpcInvalidRequestException("pbs.key.in-use");
        }

        // The row is fetched only to name it in the audit. Deletion goes ahead even if the row is
        // absent, and the audit then falls back to the id.
        var key = await services.GetRequiredService<IEncryptionKeyStore>().GetAsync(request.Id, cancellationToken);
        await services.GetRequiredService<IEncryptionKeyStore>().DeleteAsync(request.Id, cancellationToken);
        Audit(services, context, "deleted", key?.Name ?? request.Id.ToString());
        return null;
    }

    // Key-library actions are logged with the calling user's name.
    private static void Audit(IServiceProvider services, IpcCommandContext context, string action, string name)
    {
        // Without a logger factory, auditing silently does nothing.
        var loggerFactory = services.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();
        if (loggerFactory is null)
        {
            return;
        }

        var logger = loggerFactory.CreateLogger("GalbeRa.Backup.Keys");
        logger.LogInformation(
            "Encryption key {Name} {Action} by {Caller}", name, action, context.Caller.Name);
    }

    // Whether the key's stored material still reads back, without keeping the
    // raw key: only an exception decides.
    private static async Task<bool> IsReadableAsync(
        IEncryptionKeyStore store, Guid id, CancellationToken cancellationToken)
    {
        try
        {
            var material = await store.ReadMaterialAsync(id, cancellationToken);
            if (material is not null)
            {
                CryptographicOperations.ZeroMemory(material);
            }

            return true;
        }
        // FormatException is stored material the worker cannot decode: as
        // unreadable as material that fails to unseal.
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
            or FormatException)
        {
            return false;
        }
    }

    private static async Task CheckNameAsync(
        IServiceProvider services, string? name, CancellationToken cancellationToken)
    {
        // A name over 128 characters is reported with the same name-required code. The length is
        // measured before trimming.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128)
        {
            throw new IpcInvalidRequestException("pbs.key.name-required");
        }

        // Names are compared trimmed and case-insensitively, so "  Offsite " clashes with an
        // existing "offsite".
        if ((await services.GetRequiredService<IEncryptionKeyStore>().ListAsync(cancellationToken)).Any(
            k => String.Equals(k.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            throw new IpcInvalidRequestException("pbs.key.name-taken");
        }
    }

    private static void CheckPassphrase(string? passphrase)
    {
        // Lengths are counts of UTF-16 chars, not bytes. Null is treated as too short.
        if (passphrase is null || passphrase.Length < 5)
        {
            throw new IpcInvalidRequestException("pbs.key.passphrase-too-short");
        }
    }

    private static void CheckNewPassphrase(string? passphrase)
    {
        // New keys get the stricter 12-character minimum. The error code is the same one import
        // uses.
        if (passphrase is null || passphrase.Length < 12)
        {
            throw new IpcInvalidRequestException("pbs.key.passphrase-too-short");
        }
    }
}
