/*
 * Starts a PBS server on a temporary store and a CoreHost composing the Pbs, Scheduling, Images
 * and BareMetal modules, with Windows volumes and disks served from files under a temporary
 * folder. Every action goes through the host's IPC commands as the console would send them, except
 * saving jobs and reading a snapshot. JobAsync saves a new target and job, and RunAsync and
 * RestoreAsync wait for their runner to go idle before reading results. The tests image volumes
 * and restore them to .img and VHD files, check the refusals of a volume restore request, back up
 * a whole disk with its layout only when encrypted and lay it back down, and check which disks may
 * be chosen as a restore target. xUnit creates the class once per test, so each test gets its own
 * server, host and folders.
 */
using System.Buffers.Binary;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.BareMetal;
using GalbeRa.Backup.Modules.BareMetal.Contracts;
using GalbeRa.Backup.Modules.BareMetal.Restore;
using GalbeRa.Backup.Modules.Images;
using GalbeRa.Backup.Modules.Images.Contracts;
using GalbeRa.Backup.Modules.Images.Restore;
using GalbeRa.Backup.Modules.Pbs;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Scheduling;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Pbs;
using GalbeRa.Stubs.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalbeRa.Backup.Tests.Images;

// The Images and BareMetal modules as the service composes them with the Windows stand-ins
// (volumes and disks are files), jobs run by the Scheduling module's runner into the PBS stand-in, driven over the pipe.
public sealed class ImagesModuleTests : IAsyncLifetime
{
    /// <summary>
    /// The token is registered with the server at start-up and sent as the secret with every target
    /// save.
    /// </summary>
    const string TokenId = "backup@pbs!galbera", TokenSecret = "0b5e1f4e-token";
    /// <summary>
    /// Cluster size the volume bitmaps count in.
    /// </summary>
    const int Cluster = 4096;
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Files written by StandIn under the volumes and disks subfolders of this folder are what the
    /// host lists as volumes and disks.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("galbera-windows-").FullName;
    PbsStandIn _pbs = null!;
    CoreHost _host = null!;

    public async Task InitializeAsync()
    {
        var options = new PbsStandInOptions();
        options.Tokens[TokenId] = TokenSecret;
        _pbs = await PbsStandIn.StartAsync(Directory.CreateTempSubdirectory("galbera-pbs-").FullName, options);
        _host = await CoreHost.StartAsync([new PbsModule(), new SchedulingModule(), new ImagesModule(), new BareMetalModule()], services =>
        {
            WindowsStandIns.Add(services, _root);
        });
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _pbs.DisposeAsync();
    }

    static byte[] Noise(int length, int seed)
    {
        var data = new byte[length];
        // Seeded so content repeats between runs, with a different seed for each volume or disk.
        new Random(seed).NextBytes(data);
        return data;
    }

    string StandIn(string folder, string name, byte[] content)
    {
        var path = Path.Combine(_root, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    async Task<BackupJob> JobAsync(BackupSourceKind kind, JobOptions options, params string[] sources)
    {
        // Each call saves a new target under a unique name, so jobs in one test never share a
        // target.
        var target = await _host.OkAsync<PbsTargetDto>("pbs.targets.save", new PbsTargetSaveRequest(
            new(Guid.Empty, "pbs " + Guid.NewGuid(), "127.0.0.1", _pbs.Port, "store1", string.Empty, "ApiToken", "backup@pbs", "galbera", null, false), TokenSecret));
        var id = Guid.NewGuid().ToString("N");
        var job = new BackupJob { Name = "job " + id, SourceKind = kind, BackupId = "pc-" + id, TargetId = target.Id, Sources = [.. sources], Options = options };
        await using var scope = _host.Services.CreateAsyncScope();
        // The job goes straight into IJobStore rather than over IPC.
        await scope.ServiceProvider.GetRequiredService<IJobStore>().SaveAsync(job, None);
        return job;
    }

    /// <summary>Runs the job now, as the console's "run" does, and returns the run once it ended.</summary>
    async Task<RunDto> RunAsync(BackupJob job)
    {
        // WhenIdleAsync waits until the run has ended, so ListRuns then sees its final state;
        // Single also asserts the job ran exactly once.
        await _host.OkAsync<RunDto>(SchedulingCommands.RunJob, new JobIdRequest(job.Id));
        await _host.Services.GetRequiredService<JobRunner>().WhenIdleAsync();
        return Assert.Single(await _host.OkAsync<List<RunDto>>(SchedulingCommands.ListRuns, new RunListRequest(job.Id, 10)));
    }

    async Task<ImageRestoreStatusDto> RestoreAsync(ImageRestoreRequest request)
    {
        await _host.OkAsync<ImageRestoreStatusDto>(ImagesCommands.StartRestore, request);
        await _host.Services.GetRequiredService<ImageRestoreRunner>().WhenIdleAsync();
        // Asked with no argument, the status reports the restore just waited for.
        return await _host.OkAsync<ImageRestoreStatusDto>(ImagesCommands.RestoreStatus);
    }

    [Fact]
    public async Task Volumes_are_imaged_with_unused_clusters_as_zeros_listed_and_restored_to_an_img_and_a_vhd()
    {
        // C: ends mid-sector (written raw), its clusters 2 and 1000..1095 unused; D: whole sectors, no map (a VHD).
        var c = Noise(5 * 1024 * 1024 + 1000, 1);
        // C has 5,243,880 bytes, which is 1,281 clusters with the last one partial; 1,280 / 8 + 1
        // = 161 bytes of set bits cover them all as used.
        var bitmap = Enumerable.Repeat((byte)0xFF, (c.Length + Cluster - 1) / Cluster / 8 + 1).ToArray();
        // Clears bit 2 of the first byte, so the least significant bit comes first and cluster 2
        // is marked unused.
        bitmap[0] = 0b1111_1011;
        // Clears bytes 125 to 136, which are the 96 bits for clusters 1000 to 1095.
        Array.Clear(bitmap, 1000 / 8, 96 / 8);
        StandIn("volumes", "C.img", c);
        StandIn("volumes", "C.bitmap", bitmap);
        var d = Noise(3 * 1024 * 1024, 2);
        StandIn("volumes", "D.img", d);
        var expected = (byte[])c.Clone();
        // A restore writes unused clusters as zeros, so the expected image zeroes them too.
        Array.Clear(expected, 2 * Cluster, Cluster);
        Array.Clear(expected, 1000 * Cluster, 96 * Cluster);
        // 1,281 clusters minus the 97 unused ones leaves 1,184 used clusters, that is 4,849,664
        // bytes; the partial last cluster counts in full.
        var used = (c.Length / Cluster + 1 - 97L) * Cluster;

        var local = await _host.OkAsync<List<LocalVolumeDto>>(ImagesCommands.ListLocalVolumes);
        Assert.Equal(["C:\\", "D:\\"], local.Select(v => v.Root));
        Assert.Equal((c.Length, c.Length - used, "NTFS"), (local[0].Size, local[0].Free, local[0].FileSystem));

        // The two sources use different spellings; the image ids C and D listed below show both
        // are resolved.
        var job = await JobAsync(BackupSourceKind.Volume, new JobOptions { Encryption = EncryptionMode.None }, "C:\\", "d:");
        var run = await RunAsync(job);
        Assert.Equal("Succeeded", run.State);
        // The 97 unused clusters are skipped, and everything else on C and D is read.
        Assert.Equal(c.Length + d.Length - 97L * Cluster, run.BytesRead);

        var images = await _host.OkAsync<List<VolumeImageDto>>(ImagesCommands.ListImages, new ImageListRequest(job.Id, null));
        Assert.Equal([new("C", "Volume C", "NTFS", c.Length, used), new("D", "Volume D", "NTFS", d.Length, d.Length)], images);

        var folder = Directory.CreateTempSubdirectory("galbera-restore-").FullName;
        // A lowercase volume id is accepted; C ends mid-sector, so the output is a raw .img whose
        // BytesDone is C's exact length.
        var img = await RestoreAsync(new ImageRestoreRequest(job.Id, run.Snapshot!, "c", "VirtualDisk", folder, ""));
        Assert.Equal(("Succeeded", null, ".img", c.Length), (img.State, img.Message, Path.GetExtension(img.Output), img.BytesDone));
        Assert.Equal(expected, File.ReadAllBytes(img.Output));

        // D ends on a sector boundary, so the same mode, spelled in lowercase, yields a VHD.
        var vhd = File.ReadAllBytes((await RestoreAsync(new ImageRestoreRequest(job.Id, run.Snapshot!, "D", "virtualdisk", folder, ""))).Output);
        // The disk image is followed by a 512-byte footer.
        Assert.Equal(VirtualDisk.DiskSize(d.Length) + 512, vhd.Length);
        Assert.Equal(d, vhd.AsSpan((int)VirtualDisk.PartitionOffset, d.Length).ToArray());
        // The boot signature closes the MBR in the first sector.
        Assert.Equal([0x55, 0xAA], vhd[510..512]);
        // Type byte of the first partition entry.
        Assert.Equal(0x07, vhd[446 + 4]);
        Assert.Equal("conectix"u8.ToArray(), vhd[^512..^504]);
        // The footer's checksum is stored big-endian at offset 64 of the footer.
        Assert.Equal(VirtualDisk.Checksum(vhd.AsSpan(vhd.Length - 512)), BinaryPrimitives.ReadUInt32BigEndian(vhd.AsSpan(vhd.Length - 448)));
    }

    [Fact]
    public async Task A_restore_over_a_volume_is_refused_without_its_letter_typed()
    {
        // Every job id is random, yet only the last case fails on the job. The confirmation,
        // destination and mode checks therefore come before the job lookup, and "e:" confirms
        // destination E:\ despite the different case.
        foreach (var (request, error) in new[]
        {
            (new ImageRestoreRequest(Guid.NewGuid(), "host/pc/2026-12-10T10:00:00Z", "C", "Volume", "E:\\", "yes"), "images.confirmation-mismatch"),
            (new ImageRestoreRequest(Guid.NewGuid(), "host/pc/2026-12-10T10:00:00Z", "C", "Volume", "E:\\", "F:"), "images.confirmation-mismatch"),
            (new ImageRestoreRequest(Guid.NewGuid(), "host/pc/2026-12-10T10:00:00Z", "C", "Volume", "/tmp", "E:"), "images.destination-invalid"),
            (new ImageRestoreRequest(Guid.NewGuid(), "host/pc/2026-12-10T10:00:00Z", "C", "Tape", "E:\\", "E:"), "images.mode-invalid"),
            (new ImageRestoreRequest(Guid.NewGuid(), "host/pc/2026-12-10T10:00:00Z", "C", "Volume", "E:\\", "e:"), "images.job-unknown"),
        })
        {
            var response = await _host.SendAsync(ImagesCommands.StartRestore, request);
            Assert.Equal((IpcStatus.Invalid, error), (response.Status, response.Error));
        }
    }

    [Fact]
    public async Task Bare_metal_is_refused_unencrypted_and_images_the_system_disk_with_its_layout_when_encrypted()
    {
        var disk = Noise(6 * 1024 * 1024, 3);
        // Writes an MBR over the start of the disk; the bytes after it stay random.
        VirtualDisk.MasterBootRecord(4 * 1024 * 1024, 0x07, 0x1234_5678).CopyTo(disk, 0);
        StandIn("disks", "disk0.img", disk);

        var plain = await RunAsync(await JobAsync(BackupSourceKind.BareMetal, new JobOptions { Encryption = EncryptionMode.None }, "disk"));
        // Without encryption the run fails, and the message names the rule that refused it.
        Assert.NotEqual("Succeeded", plain.State);
        Assert.Contains("baremetal.encryption-required", plain.Message);

        var key = await _host.OkAsync<KeyExportResult>("pbs.keys.create", new KeyCreateRequest("bare", "correct horse battery", null, "Normal"));
        // The key is created and its export confirmed before a job uses it.
        await _host.OkAsync<EncryptionKeyDto>("pbs.keys.confirm-export", new IdRequest(key.Key.Id));
        var job = await JobAsync(BackupSourceKind.BareMetal, new JobOptions { Encryption = EncryptionMode.ContentAndContext, EncryptionKeyId = key.Key.Id }, "disk");
        var run = await RunAsync(job);
        Assert.Equal(("Warning", "baremetal.direct-read"), (run.State, run.Message));

        await using var scope = _host.Services.CreateAsyncScope();
        var target = (await scope.ServiceProvider.GetRequiredService<ITargetStore>().ListAsync(None)).Single(t => t.Id == job.TargetId);
        SnapshotReference.TryParse(run.Snapshot!, out var snapshot);
        // The snapshot is opened directly with the job's key to check that the disk layout was
        // stored beside the image.
        await using var reader = await scope.ServiceProvider.GetRequiredService<IBackupRepository>()
            .OpenSnapshotAsync(target, snapshot!, new JobKeys(key.Key.Id, []), None);
        Assert.True(reader.Contains(BareMetalModuleInfo.LayoutBlobName));

        // Bare-metal recovery: the image laid back down onto another disk of the same size gives the same bytes.
        var blank = StandIn("disks", "disk1.img", new byte[disk.Length]);
        // FileDiskTarget is given disk number 1, the blank file just written. The block ends
        // before that file is read back.
        using (var other = new FileDiskTarget(_root, 1))
        {
            var written = await new BareMetalRestore(NullLogger<BareMetalRestore>.Instance).RestoreAsync(reader, other, new Progress<BackupProgress>(), None);
            Assert.Equal(disk.Length, written.BytesWritten);
        }
        Assert.Equal(disk, File.ReadAllBytes(blank));
    }

    [Fact]
    public void The_disk_choice_refuses_the_system_disk_and_asks_for_the_serial_or_the_number()
    {
        StandIn("disks", "disk0.img", new byte[1024 * 1024]);
        StandIn("disks", "disk1.img", new byte[1024 * 1024]);
        StandIn("disks", "disk2.img", new byte[1024 * 1024]);
        // Only disk 1 gets identity details, and with them a serial.
        StandIn("disks", "disk1.identity.json", """{"vendor":"WDC","product":"WD10EZEX","serial":"WD-WCC6Y1234567","bus":"SATA","removable":false}"""u8.ToArray());
        var services = new ServiceCollection();
        WindowsStandIns.Add(services, _root);
        var inventory = services.BuildServiceProvider().GetRequiredService<IDiskInventory>();

        var disks = TargetDiskChoice.List(inventory, systemDisk: 0, protectedPaths: []);
        // Disk 0 is refused as the system disk; the other two are offered.
        Assert.Equal([DiskRefusal.SystemDisk, DiskRefusal.None, DiskRefusal.None], disks.Select(d => d.Refusal));
        Assert.Null(TargetDiskChoice.Pick(disks, "0"));
        // A disk with a serial asks for that serial as its confirmation.
        Assert.Equal("WD-WCC6Y1234567", TargetDiskChoice.ConfirmationText(TargetDiskChoice.Pick(disks, "1")!));
        // A disk without identity is confirmed by text naming its number; surrounding spaces are
        // ignored. Disk 1 rejects the same form of text, since it asks for its serial.
        Assert.True(TargetDiskChoice.Confirms(disks[2], " effacer 2 "));
        Assert.False(TargetDiskChoice.Confirms(disks[1], "EFFACER 1"));
    }
}
