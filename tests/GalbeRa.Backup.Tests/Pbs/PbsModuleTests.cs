/*
 * Runs the Pbs module in a CoreHost against a PbsStandIn server that stores data in a temporary
 * folder and accepts one API token and one password account. Target, key and master-key tests go
 * through pipe commands, using SendAsync for raw responses and OkAsync for successful ones.
 * Repository tests resolve IBackupRepository from a scope, write snapshots with a backup session,
 * and read them back with a reader. The helpers save a target, make a key usable, and store a job
 * referring to a key and a target. Those jobs make keys and targets count as in use, and give the
 * unlock commands an encrypted job to work on. Each test gets its own server and host.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Pbs;
using GalbeRa.Backup.Modules.Pbs.Api;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Pbs;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Tests.Pbs;

// The Pbs module as the service composes it, driven over the pipe (targets, keys, master key) and through
// IBackupRepository as the job runner uses it (backup and reader sessions), against the PBS stand-in on a free port.
public sealed class PbsModuleTests : IAsyncLifetime
{
    /// <summary>
    /// TokenId joins the user, realm and token name; Target() builds the same user and token name
    /// for the ApiToken login.
    /// </summary>
    const string TokenId = "backup@pbs!galbera", TokenSecret = "0b5e1f4e-token", Passphrase = "correct horse battery";
    static readonly CancellationToken None = CancellationToken.None;
    PbsStandIn _pbs = null!;
    CoreHost _host = null!;

    public async Task InitializeAsync()
    {
        // The server accepts this token and this password login, and no other credentials.
        var options = new PbsStandInOptions();
        options.Tokens[TokenId] = TokenSecret;
        options.Passwords["admin@pbs"] = "pbs-password";
        _pbs = await PbsStandIn.StartAsync(Directory.CreateTempSubdirectory("galbera-pbs-").FullName, options);
        _host = await CoreHost.StartAsync([new PbsModule()], null);
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _pbs.DisposeAsync();
    }

    /// <summary>
    /// The target has Guid.Empty as its id, so saving it creates a new target. The token name is
    /// given only for ApiToken logins.
    /// </summary>
    PbsTargetDto Target(string auth = "ApiToken", string datastore = "store1", string user = "backup@pbs") =>
        new(Guid.Empty, "pbs " + auth, "127.0.0.1", _pbs.Port, datastore, string.Empty, auth, user,
            auth == "ApiToken" ? "galbera" : null, null, false);

    /// <summary>
    /// Asserts that the command was refused as invalid, and returns the error code for comparison.
    /// </summary>
    async Task<string?> Refusal(string command, object payload)
    {
        var response = await _host.SendAsync(command, payload);
        Assert.Equal(IpcStatus.Invalid, response.Status);
        return response.Error;
    }

    /// <summary>
    /// Saves a target through the pipe, then reads the domain BackupTarget that IBackupRepository
    /// takes back from ITargetStore.
    /// </summary>
    async Task<BackupTarget> SavedTargetAsync()
    {
        var saved = await _host.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(Target(), TokenSecret));
        await using var scope = _host.Services.CreateAsyncScope();
        return (await scope.ServiceProvider.GetRequiredService<ITargetStore>().ListAsync(None)).Single(t => t.Id == saved.Id);
    }

    /// <summary>
    /// A new key is not usable until its export is confirmed, as the key test below shows, so the
    /// helper does both steps.
    /// </summary>
    async Task<EncryptionKeyDto> UsableKeyAsync(string name)
    {
        var created = await _host.OkAsync<KeyExportResult>("pbs.keys.create", new KeyCreateRequest(name, Passphrase, null, "Normal"));
        return await _host.OkAsync<EncryptionKeyDto>("pbs.keys.confirm-export", new IdRequest(created.Key.Id));
    }

    /// <summary>
    /// Stored straight into IJobStore. The key id or target id may be random: it only needs to be
    /// referenced so that a delete is refused, or so that unlock finds an encrypted job.
    /// </summary>
    async Task<BackupJob> EncryptedJobAsync(Guid keyId, Guid targetId)
    {
        var job = new BackupJob { Name = "job " + keyId, BackupId = "pc1", TargetId = targetId, Options = new JobOptions { EncryptionKeyId = keyId } };
        await using var scope = _host.Services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IJobStore>().SaveAsync(job, None);
        return job;
    }

    static byte[] Noise(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    [Fact]
    public async Task Target_is_saved_with_its_secret_apart_and_tested_against_the_server_and_a_wrong_token_is_refused()
    {
        // The secret travels apart from the DTO; only HasSecret comes back.
        var saved = await _host.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(Target(), TokenSecret));
        Assert.True(saved.HasSecret);
        Assert.Equal([saved.Id], (await _host.OkAsync<List<PbsTargetDto>>("pbs.targets.list")).Select(t => t.Id));

        // The stored secret serves the test; a typed one replaces it for the call only.
        var test = await _host.OkAsync<PbsTargetTestResult>("pbs.targets.test", new PbsTargetSaveRequest(saved, null));
        Assert.True(test.Success, test.ErrorDetail);
        Assert.Equal("3.4", test.ServerVersion);
        Assert.Equal(["store1"], test.Datastores);
        test = await _host.OkAsync<PbsTargetTestResult>("pbs.targets.test", new PbsTargetSaveRequest(saved, "wrong-token"));
        Assert.Equal((false, "pbs.auth-failed"), (test.Success, test.ErrorCode));
        // The stored secret still works after a wrong one was typed, so the typed secret was used
        // for that call only and not saved.
        Assert.True((await _host.OkAsync<PbsTargetTestResult>("pbs.targets.test", new PbsTargetSaveRequest(saved, null))).Success);

        // A password logs in through a ticket; a datastore the server lacks fails the test.
        test = await _host.OkAsync<PbsTargetTestResult>("pbs.targets.test", new PbsTargetSaveRequest(Target("Password", user: "admin@pbs"), "pbs-password"));
        Assert.True(test.Success, test.ErrorDetail);
        // The server has no datastore named "other".
        test = await _host.OkAsync<PbsTargetTestResult>("pbs.targets.test", new PbsTargetSaveRequest(Target(datastore: "other"), TokenSecret));
        Assert.Equal((false, "pbs.target.datastore-unknown"), (test.Success, test.ErrorCode));

        // A user name without a realm is refused.
        Assert.Equal("pbs.target.user-invalid", await Refusal("pbs.targets.save", new PbsTargetSaveRequest(Target(user: "backup"), TokenSecret)));
        // A new target with no secret is refused.
        Assert.Equal("pbs.target.secret-required", await Refusal("pbs.targets.save", new PbsTargetSaveRequest(Target() with { Name = "new" }, null)));

        // A job that refers to the target makes it count as in use.
        await EncryptedJobAsync(Guid.NewGuid(), saved.Id);
        Assert.Equal("pbs.target.in-use", await Refusal("pbs.targets.delete", new IdRequest(saved.Id)));
    }

    [Fact]
    public async Task Keys_are_created_exported_imported_and_deleted_but_a_key_in_use_stays()
    {
        var created = await _host.OkAsync<KeyExportResult>("pbs.keys.create", new KeyCreateRequest("office", Passphrase, "the usual", "Normal"));
        Assert.False(created.Key.IsUsable);
        var exported = await _host.OkAsync<KeyExportResult>("pbs.keys.export", new IdRequest(created.Key.Id));
        Assert.Contains("-----BEGIN PROXMOX BACKUP KEY-----", exported.PaperKey, StringComparison.Ordinal);

        // An unused key deletes without objection.
        await _host.SendAsync("pbs.keys.delete", new IdRequest(created.Key.Id));
        Assert.Empty(await _host.OkAsync<List<EncryptionKeyDto>>("pbs.keys.list"));
        Assert.Equal("pbs.key.wrong-passphrase", await Refusal("pbs.keys.import", new KeyImportRequest("back", exported.PaperKey, "not the passphrase")));
        var imported = await _host.OkAsync<EncryptionKeyDto>("pbs.keys.import", new KeyImportRequest("back", exported.PaperKey, Passphrase));
        // The imported key has the same fingerprint and is usable at once, with no export to
        // confirm.
        Assert.Equal((created.Key.Fingerprint, true, "scrypt"), (imported.Fingerprint, imported.IsUsable, imported.Kdf));
        // The same key, given this time in its key-file form, is refused as already present.
        Assert.Equal("pbs.key.already-exists", await Refusal("pbs.keys.import", new KeyImportRequest("again", exported.KeyFile, Passphrase)));

        await EncryptedJobAsync(imported.Id, Guid.NewGuid());
        Assert.Equal("pbs.key.in-use", await Refusal("pbs.keys.delete", new IdRequest(imported.Id)));
        // The key list reports the one job that refers to the key.
        Assert.Equal(1, (await _host.OkAsync<List<EncryptionKeyDto>>("pbs.keys.list")).Single().JobCount);
    }

    [Fact]
    public async Task Unlock_counts_wrong_passphrases_and_lasts_until_forgotten()
    {
        var key = await UsableKeyAsync("restore");
        var job = await EncryptedJobAsync(key.Id, Guid.NewGuid());

        var result = await _host.OkAsync<KeyUnlockResult>("pbs.keys.unlock", new KeyUnlockRequest(job.Id, "wrong passphrase"));
        // One wrong passphrase costs one attempt.
        Assert.Equal((false, KeyUnlocks.MaxAttempts - 1), (result.Unlocked, result.AttemptsLeft));
        var state = await _host.OkAsync<KeyLockStateDto>("pbs.keys.lock-state", new KeyLockRequest(job.Id));
        Assert.Equal((true, false, KeyUnlocks.MaxAttempts - 1), (state.Encrypted, state.Unlocked, state.AttemptsLeft));

        result = await _host.OkAsync<KeyUnlockResult>("pbs.keys.unlock", new KeyUnlockRequest(job.Id, Passphrase));
        Assert.True(result.Unlocked);
        state = await _host.OkAsync<KeyLockStateDto>("pbs.keys.lock-state", new KeyLockRequest(job.Id));
        // The right passphrase unlocks the key and resets the count to MaxAttempts.
        Assert.Equal((true, KeyUnlocks.MaxAttempts, key.Fingerprint), (state.Unlocked, state.AttemptsLeft, state.Fingerprint));

        // Forget drops the unlock, so the key is locked again.
        await _host.SendAsync("pbs.keys.forget");
        Assert.False((await _host.OkAsync<KeyLockStateDto>("pbs.keys.lock-state", new KeyLockRequest(job.Id))).Unlocked);
    }

    [Fact]
    public async Task Master_key_is_set_from_a_public_key_only_and_removed()
    {
        using var rsa = RSA.Create(3072);
        // The key is returned as a public-key PEM together with its size.
        var set = await _host.OkAsync<MasterKeyDto>("pbs.master-key.set", new MasterKeySetRequest(rsa.ExportSubjectPublicKeyInfoPem()));
        Assert.Equal((3072, rsa.ExportSubjectPublicKeyInfoPem()), (set.KeySize, set.PublicKeyPem));
        Assert.Equal(set.Fingerprint, (await _host.OkAsync<MasterKeyDto>("pbs.master-key.get")).Fingerprint);

        // Private-key PEM is refused even for an accepted key size.
        Assert.Equal("pbs.master-key.private-refused", await Refusal("pbs.master-key.set", new MasterKeySetRequest(rsa.ExportPkcs8PrivateKeyPem())));
        using var small = RSA.Create(2048);
        // A 2048-bit key is refused; the 3072-bit key above was accepted.
        Assert.Equal("pbs.master-key.size", await Refusal("pbs.master-key.set", new MasterKeySetRequest(small.ExportSubjectPublicKeyInfoPem())));

        await _host.SendAsync("pbs.master-key.remove");
        var gone = await _host.SendAsync("pbs.master-key.get");
        Assert.Equal(IpcStatus.Ok, gone.Status);
        // After removal, get still succeeds but carries no key.
        Assert.True(gone.Payload is null or { ValueKind: JsonValueKind.Null });
    }

    [Fact]
    public async Task Backup_writes_archives_and_a_blob_plain_and_encrypted_and_the_reader_gives_the_same_bytes_back()
    {
        var target = await SavedTargetAsync();
        var key = await UsableKeyAsync("vault");
        using var master = RSA.Create(3072);
        // A master key must be set so that encrypted snapshots also store the rsa-encrypted key
        // blob checked below.
        await _host.OkAsync<MasterKeyDto>("pbs.master-key.set", new MasterKeySetRequest(master.ExportSubjectPublicKeyInfoPem()));
        // 7,000,000 bytes, written below in seven pieces of 1,000,000 bytes.
        var files = Noise(7_000_000, 1);
        // 4 MiB plus 12,345 bytes, so the random read below crosses the 4 MiB point.
        var image = Noise(4 * 1024 * 1024 + 12_345, 2);
        var catalog = "{\"volumes\":[\"C:\"]}"u8.ToArray();
        await using var scope = _host.Services.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IBackupRepository>();

        foreach (var encrypted in new[] { false, true })
        {
            // Distinct backup ids keep the plain and encrypted snapshots apart.
            var snapshot = new SnapshotReference("host", encrypted ? "sealed" : "plain", DateTimeOffset.FromUnixTimeSeconds(1_800_000_000));
            var options = new JobOptions { Encryption = encrypted ? EncryptionMode.ClientSide : EncryptionMode.None, EncryptionKeyId = encrypted ? key.Id : null };
            // The writer is disposed at the end of the block, before the snapshot is opened for
            // reading.
            await using (var writer = await repository.BeginBackupAsync(target, snapshot, options, None))
            {
                var dynamic = await writer.CreateDynamicArchiveAsync("files.mpxar.didx", None);
                for (var at = 0; at < files.Length; at += 1_000_000)
                {
                    await dynamic.WriteAsync(files.AsMemory(at, Math.Min(1_000_000, files.Length - at)), None);
                }
                await dynamic.CloseAsync(None);
                var fixedArchive = await writer.CreateFixedArchiveAsync("c.img.fidx", image.Length, None);
                await fixedArchive.WriteAsync(image, None);
                await fixedArchive.CloseAsync(None);
                await writer.UploadBlobAsync("volumes.json.blob", catalog, None);
                await writer.FinishAsync(None);
            }

            var keys = encrypted ? new JobKeys(key.Id, []) : JobKeys.None;
            await using var reader = await repository.OpenSnapshotAsync(target, snapshot, keys, None);
            // The rsa-encrypted key blob exists only in the encrypted snapshot.
            Assert.Equal(encrypted, reader.Contains("rsa-encrypted.key.blob"));
            Assert.Equal(catalog, (await reader.DownloadBlobAsync("volumes.json.blob", None)).ToArray());
            foreach (var (name, expected) in new[] { ("files.mpxar.didx", files), ("c.img.fidx", image) })
            {
                await using var stream = await reader.OpenArchiveAsync(name, None);
                // The archive stream reports the full archive length before anything is read.
                Assert.Equal(expected.Length, stream.Length);
                var all = new byte[expected.Length];
                await stream.ReadExactlyAsync(all, None);
                Assert.Equal(expected, all);
                // Random access: back into the first chunk, across a chunk end.
                stream.Position = 4 * 1024 * 1024 - 10;
                var part = new byte[20];
                await stream.ReadExactlyAsync(part, None);
                Assert.Equal(expected.AsSpan(4 * 1024 * 1024 - 10, 20).ToArray(), part);
            }

            if (encrypted)
            {
                // Encrypted snapshots open only with the caller's unlocked key.
                var locked = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    repository.OpenSnapshotAsync(target, snapshot, keys with { Unlocked = new HashSet<Guid>() }, None));
                Assert.Equal("pbs.key-locked", locked.Message);
            }
        }
    }

    [Fact]
    public async Task A_second_backup_reuses_the_chunks_of_the_first()
    {
        var target = await SavedTargetAsync();
        var options = new JobOptions { Encryption = EncryptionMode.None, Mode = BackupMode.Incremental };
        var first = Noise(9_000_000, 3);
        // The second input is the first plus 1000 new bytes at the end.
        var second = first.Concat(Noise(1000, 4)).ToArray();
        await using var scope = _host.Services.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IBackupRepository>();
        var sent = new List<long>();
        var time = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        // Two snapshots one hour apart in the same group.
        foreach (var (data, snapshot) in new[] { (first, new SnapshotReference("host", "pc1", time)), (second, new SnapshotReference("host", "pc1", time.AddHours(1))) })
        {
            await using var writer = await repository.BeginBackupAsync(target, snapshot, options, None);
            var archive = await writer.CreateDynamicArchiveAsync("files.mpxar.didx", None);
            await archive.WriteAsync(data, None);
            await archive.CloseAsync(None);
            await writer.FinishAsync(None);
            // BytesSent is read after FinishAsync, so it covers the whole session.
            sent.Add(writer.BytesSent);
        }

        // Only the changed last chunk (and the manifest) went up the second time.
        Assert.True(sent[0] > first.Length && sent[1] < first.Length / 2, string.Join(", ", sent));
        await using var reader = await repository.OpenSnapshotAsync(target, new SnapshotReference("host", "pc1", time.AddHours(1)), JobKeys.None, None);
        await using var stream = await reader.OpenArchiveAsync("files.mpxar.didx", None);
        var back = new byte[second.Length];
        await stream.ReadExactlyAsync(back, None);
        Assert.Equal(second, back);

        // Retention lists the group's snapshots, newest first, and forgets one.
        Assert.Equal([time.AddHours(1), time], (await repository.ListSnapshotsAsync(target, "host", "pc1", None)).Select(s => s.Time));
        // Forgets the older snapshot; only the newer one is listed afterwards.
        await repository.ForgetAsync(target, new SnapshotReference("host", "pc1", time), None);
        Assert.Equal([time.AddHours(1)], (await repository.ListSnapshotsAsync(target, "host", "pc1", None)).Select(s => s.Time));
    }

    [Fact]
    public void A_pinned_fingerprint_accepts_its_certificate_whatever_its_chain_and_no_other()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=pbs", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Same key and subject but a different validity end, so the DER bytes differ and so does
        // the SHA-256 fingerprint.
        using var other = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        // The pin is upper-case hex byte pairs separated by colons, hashed over the certificate's
        // DER bytes.
        var pin = string.Join(':', SHA256.HashData(certificate.RawData).Select(b => b.ToString("X2")));
        Assert.True(CertificateFingerprint.TryParse(pin, out var pinned));

        CertificateFingerprint? seen = null;
        // No connection is made; the host name is used only to build the TLS options.
        var connection = new PbsConnection("pbs.example", 8007, "store1", string.Empty, new PbsTokenCredential("backup@pbs", "galbera", TokenSecret), pinned);
        var check = PbsTransport.CreateTlsOptions(connection, f => seen = f).RemoteCertificateValidationCallback!;
        // A chain error is ignored when the certificate matches the pin. The callback reports the
        // fingerprint it saw, in lower case.
        Assert.True(check(this, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.Equal(pin.ToLowerInvariant(), seen?.ToString());
        // Any other certificate is rejected, even one with no policy errors.
        Assert.False(check(this, other, null, SslPolicyErrors.None));

        // Unpinned, only a valid chain passes.
        check = PbsTransport.CreateTlsOptions(connection with { Fingerprint = null }, _ => { }).RemoteCertificateValidationCallback!;
        // Without a pin, chain errors make the check fail.
        Assert.False(check(this, certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.True(check(this, certificate, null, SslPolicyErrors.None));
    }
}
