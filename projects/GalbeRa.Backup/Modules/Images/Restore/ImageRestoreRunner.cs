using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Images.Contracts;
using GalbeRa.Backup.Modules.Images.Native;

namespace GalbeRa.Backup.Modules.Images.Restore;

/// <summary>
/// Restores one volume from a backup to a destination on the host. One restore runs at a time.
/// </summary>
internal sealed class ImageRestoreRunner : IAsyncDisposable
{
    /// <summary>The write unit. On a sparse destination a block of zeros is skipped rather
    /// than written.</summary>
    private const int BlockSize = 4 * 1024 * 1024;

    private readonly IServiceScopeFactory _scopes;
    private readonly IProductFolders _folders;
    private readonly TimeProvider _time;
    private readonly ILogger<ImageRestoreRunner> _logger;
    private readonly Lock _lock = new();
    private ActiveRestore? _current;

    /// <summary>
    /// The restore the user may see: their own, or any to an administrator.
    /// </summary>
    public ImageRestoreStatusDto? StatusFor(string callerSid, bool administrator)
    {
        lock (_lock)
            return _current is { } restore && (administrator || restore.OwnerSid == callerSid)
                ? restore.Status()
                : null;
    }

    public ImageRestoreRunner(
        IServiceScopeFactory scopes, IProductFolders folders, TimeProvider time,
        ILogger<ImageRestoreRunner> logger)
    {
        _scopes = scopes;
        _folders = folders;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Begins the restore. One runs at a time.
    /// </summary>
    public ImageRestoreStatusDto Start(
        BackupTarget target, SnapshotReference snapshot, JobKeys keys, char letter,
        ImageRestoreMode mode, string destination, string caller, string callerSid)
    {
        ActiveRestore restore;
        lock (_lock)
        {
            // Only a running restore blocks a new one. A finished one is replaced, and its status
            // stays readable until then.
            if (_current is { IsActive: true })
                throw new InvalidOperationException("images.restore-running");
            // The finished restore's task has ended, so its cancellation source can be disposed.
            _current?.Dispose();
            restore = new ActiveRestore(Guid.NewGuid(), snapshot, letter, _time.GetUtcNow(), callerSid);
            _current = restore;
        }

        _logger.LogInformation("Volume restore {RestoreId} of {Volume}: from {Snapshot} by {Caller}, {Mode} to {Destination}",
            restore.Id, letter, snapshot, caller, mode, destination);

        // ExecuteAsync records every outcome through Finish, so Start returns the Running status
        // at once.
        restore.Completion = Task.Run(() => ExecuteAsync(restore, target, snapshot, keys, letter, mode, destination));
        return restore.Status();
    }

    public bool Cancel(string callerSid, bool administrator)
    {
        lock (_lock)
        {
            if (_current is not { IsActive: true } restore)
                return false;

            // Administrators may cancel whatever is running. Everyone else cancels their own.
            if (!administrator && restore.OwnerSid != callerSid)
                return false;

            // This only signals. The state turns Cancelled once the work observes the token.
            restore.Cancellation.Cancel();
            return true;
        }
    }

    /// <summary>
    /// Waits for the running restore to finish.
    /// </summary>
    public Task WhenIdleAsync()
    {
        lock (_lock)
            return _current?.Completion ?? Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the running restore and waits for it to unwind.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_lock)
            if (_current is { IsActive: true } restore)
                restore.Cancellation.Cancel();

        // Awaited outside the lock, since a lock body cannot await.
        await WhenIdleAsync();
        lock (_lock)
        {
            // Disposed only after the task ended, so its token is never disposed while in use.
            _current?.Dispose();
            _current = null;
        }
    }

    private sealed class ActiveRestore(Guid id, SnapshotReference snapshot, char letter,
        DateTimeOffset started, string ownerSid) : IDisposable
    {
        private readonly Lock _lock = new();
        private string _state = "Running";
        private DateTimeOffset? _ended;
        private long _done;
        private long _total;
        private string? _output;
        private string? _message;

        public Guid Id => id;
        public CancellationTokenSource Cancellation { get; } = new();
        public Task Completion { get; set; } = Task.CompletedTask;
        public string OwnerSid => ownerSid;

        public bool IsActive
        {
            get { lock (_lock) return _ended is null; }
        }

        public void SetTotal(long total)
        {
            lock (_lock) _total = total;
        }

        public void Report(long done)
        {
            lock (_lock) _done = done;
        }

        /// <summary>
        /// All fields change under one lock, so Status never shows an end state without its end
        /// time. Setting the end time also makes IsActive false.
        /// </summary>
        public void Finish(string state, string? output, string? message, DateTimeOffset ended)
        {
            lock (_lock)
            {
                _state = state;
                _output = output;
                _message = message;
                _ended = ended;
            }
        }

        public ImageRestoreStatusDto Status()
        {
            lock (_lock)
                return new ImageRestoreStatusDto(id, snapshot.ToString(), letter.ToString(), _state,
                    started, _ended, _done, _total, _output, _message);
        }

        public void Dispose() => Cancellation.Dispose();
    }

    /// <summary>
    /// The free space a sparse restore needs: the bytes the volume used when it was backed
    /// up, when known and no larger than the image; otherwise the whole image.
    /// </summary>
    internal static long SpaceNeeded(long imageLength, long? usedBytes) =>
        usedBytes is > 0 and var used && used <= imageLength ? used : imageLength;

    /// <summary>
    /// Creates the output file, numbering it ` (2)`, ` (3)` and so on before the extension
    /// when the name is taken.
    /// </summary>
    private static (FileStream File, string Path) CreateOutput(string folder, string name, string extension, SecurityIdentifier reader)
    {
        for (var number = 1; ; number++)
        {
            var candidate = number == 1
                ? name + extension
                : string.Create(CultureInfo.InvariantCulture, $"{name} ({number}){extension}");
            // A name that already exists moves on to the next number. Any other IOException, or a
            // taken name at number 100, propagates.
            try
            {
                return (SafeFolder.CreateNewFile(folder, candidate, reader), Path.Combine(Path.GetFullPath(folder), candidate));
            }
            catch (IOException) when (number < 100 && Path.Exists(Path.Combine(folder, candidate)))
            {
                // Taken: try the next number, up to ninety-nine times.
            }
        }
    }

    /// <summary>
    /// Writes the image as a dynamic VHD, or as the raw sectors for an image whose geometry
    /// a VHD cannot record. The file is sparse: a volume's zeros cost nothing on a NTFS
    /// destination.
    /// </summary>
    public static async Task<string> WriteVirtualDiskAsync(
        Stream image, VolumeRecord volume, int? sectorSize, string folder, DateTimeOffset snapshotTime,
        SecurityIdentifier reader, Action<long> progress, CancellationToken cancellationToken)
    {
        // Both checks are needed: the stream must match the size the catalog recorded, and an
        // empty image is refused before any file is created.
        if (image.Length != volume.Size || image.Length <= 0)
            throw new InvalidDataException("images.archive-invalid");

        // Free space is checked before the first write; a sparse file needs room only for
        // what the volume used.
        var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;
        // For example, a 100 GB image whose volume used 30 GB needs 30 GB free. With no used
        // figure, a zero one, or one above 100 GB, it needs all 100 GB.
        if (free < SpaceNeeded(image.Length, volume.UsedBytes))
            throw new InvalidOperationException("images.not-enough-space");

        // A VHD holds at most about 2 TB in 512-byte sectors; anything else is written raw.
        var vhd = image.Length <= 2147483648000L
                  && sectorSize is null or 512
                  && image.Length % 512 == 0;

        // Named after the volume and the time of the snapshot.
        var name = string.Create(CultureInfo.InvariantCulture, $"{volume.Letter}-{snapshotTime.ToLocalTime():yyyyMMdd-HHmmss}");
        var extension = vhd ? ".vhd" : ".img";
        // The VHD's partition starts 1 MiB (2048 sectors of 512 bytes) into the disk, after the
        // boot record at offset 0. A raw image starts at 0.
        var offset = vhd ? 1048576L : 0L;
        var diskSize = vhd ? VirtualDisk.DiskSize(image.Length) : image.Length;
        // The file is created before any write, so a taken name gets the next number rather than
        // being overwritten.
        var output = CreateOutput(folder, name, extension, reader);
        await using var destination = output.File;

        // Cancellation lands here too, so a cancelled restore leaves no file behind.
        try
        {
            await WriteImageAsync(destination.SafeFileHandle, image, volume, vhd, offset, diskSize, progress, cancellationToken);
        }
        catch (Exception ex)
        {
            // A partial file left in the folder would be taken for a disk.
            SafeFolder.DeleteOnClose(destination.SafeFileHandle);
            await destination.DisposeAsync();
            // Rethrows the original exception with its stack, so the caller still tells a
            // cancellation from a failure.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }

        return output.Path;
    }

    private static async Task WriteImageAsync(
        SafeFileHandle file, Stream image, VolumeRecord volume, bool vhd, long offset, long diskSize,
        Action<long> progress, CancellationToken cancellationToken)
    {
        // Sparse is set before the length, so growing the file allocates nothing for the ranges
        // never written.
        VolumeNative.SetSparse(file);
        // On a VHD the extra 512 bytes hold the footer at offset diskSize.
        RandomAccess.SetLength(file, diskSize + (vhd ? 512 : 0));
        if (vhd)
        {
            // The boot record at the start describes the disk's one partition; the footer
            // at the end is written once the data is in place.
            var type = VirtualDisk.PartitionType(volume.FileSystem);
            // The disk signature is a random non-negative int.
            RandomAccess.Write(file, VirtualDisk.MasterBootRecord(image.Length, type, (uint)Random.Shared.Next()), 0);
        }

        var block = new byte[BlockSize];
        // Reading starts from byte 0 whatever was read before, so the stream must be seekable.
        image.Seek(0, SeekOrigin.Begin);
        long position = 0;

        while (position < image.Length)
        {
            // The last block may be short. A 10 MiB image reads 4, 4 and then 2 MiB.
            var size = (int)Math.Min(BlockSize, image.Length - position);
            await image.ReadExactlyAsync(block.AsMemory(0, size), cancellationToken);

            // An all-zero block is skipped. The file is new and sparse, so its unwritten ranges
            // already read back as zeros.
            if (block.AsSpan(0, size).ContainsAnyExcept((byte)0))
                RandomAccess.Write(file, block.AsSpan(0, size), offset + position);
            // Progress counts image bytes, skipped blocks included, to match the total set from
            // the image length.
            progress(position + size);
            position += BlockSize;
        }

        if (vhd)
            RandomAccess.Write(file, VirtualDisk.Footer(diskSize, Guid.NewGuid(), DateTimeOffset.UtcNow), diskSize);
        RandomAccess.FlushToDisk(file);
    }

    private async Task ExecuteAsync(
        ActiveRestore restore, BackupTarget target, SnapshotReference snapshot, JobKeys keys,
        char letter, ImageRestoreMode mode, string destination)
    {
        // Only this token's cancellation counts as Cancelled; see the filter below.
        var cancellation = restore.Cancellation.Token;
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            var repository = scope.ServiceProvider.GetService<IBackupRepository>()
                             ?? throw new InvalidOperationException("images.repository-unavailable");

            await using var reader = await repository.OpenSnapshotAsync(target, snapshot, keys, cancellation);
            var catalog = System.Text.Json.JsonSerializer.Deserialize<VolumeCatalog>(
                (await reader.DownloadBlobAsync("volumes.json.blob", cancellation)).Span,
                VolumeCatalog.Json) ?? throw new InvalidDataException("images.catalog-invalid");
            // Volumes are matched by drive letter; the first match wins.
            var volume = catalog.Volumes.FirstOrDefault(v => v.Letter == letter)
                         ?? throw new InvalidOperationException("images.volume-not-in-backup");

            await using var image = await reader.OpenArchiveAsync(ImagesModuleInfo.ArchiveName(letter), cancellation);
            restore.SetTotal(image.Length);

            // Null when the volume has no disk number or its disk is not in the catalog. A VHD is
            // then still allowed.
            var sectorSize = catalog.Disks.FirstOrDefault(d => d.Number == volume.DiskNumber)?.SectorSize;
            var output = mode == ImageRestoreMode.VirtualDisk
                ? await WriteVirtualDiskAsync(image, volume, sectorSize, destination,
                    snapshot.Time, OperatingSystem.IsWindows() ? new SecurityIdentifier(restore.OwnerSid) : null!, restore.Report, cancellation)
                : await OverwriteVolumeAsync(image, destination, ProtectedRoots(_folders.DataDirectory), restore.Report, cancellation);

            restore.Finish("Succeeded", output, null, _time.GetUtcNow());
            _logger.LogInformation("Volume restore {RestoreId} finished: {Output}", restore.Id, output);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            restore.Finish("Cancelled", null, "images.restore-cancelled", _time.GetUtcNow());
            _logger.LogWarning("Volume restore {RestoreId} cancelled", restore.Id);
        }
        catch (Exception ex)
        {
            // A message starting with "images." or "pbs." is passed on as its first word only, so
            // "images.volume-in-use on D" becomes "images.volume-in-use".
            var message = ex.Message.StartsWith("images.", StringComparison.Ordinal)
                          || ex.Message.StartsWith("pbs.", StringComparison.Ordinal)
                ? ex.Message.Split(' ')[0]
                : ex is InvalidDataException ? "images.archive-invalid" : "images.restore-failed";
            restore.Finish("Failed", null, message, _time.GetUtcNow());
            _logger.LogError(ex, "Volume restore {RestoreId} failed", restore.Id);
        }
    }

    /// <summary>
    /// Writes the image over the volume, replacing its file system. The volume must not be
    /// protected, must hold no paging or hibernation file and must be large enough.
    /// </summary>
    private static async Task<string> OverwriteVolumeAsync(Stream image, string root, IReadOnlyList<string> protectedRoots,
        Action<long> progress, CancellationToken cancellationToken)
    {
        if (!ImageBackupSource.IsVolumeRoot(root, out var letter))
            throw new InvalidOperationException("images.destination-invalid");

        var device = @$"\\.\{letter}:";
        // Checked by path while the volume is still mounted, before the dismount below hides its
        // files.
        var hasPageFile = new[] { "pagefile.sys", "swapfile.sys", "hiberfil.sys" }
            .Any(f => File.Exists(Path.Combine(@$"{letter}:\", f)));
        // GENERIC_READ | GENERIC_WRITE
        var volume = VolumeNative.OpenDevice(device, 0xC0000000u);

        using (volume)
        {
            // Every refusal is decided before the volume is locked or dismounted.
            var refusal = RefuseOverwrite(@$"{letter}:\", image.Length, protectedRoots, VolumeNative.Length(volume), hasPageFile);
            if (refusal is not null)
                throw new InvalidOperationException(refusal);

            // Locking and dismounting keeps the file system from writing to the volume during the
            // raw write.
            if (!VolumeNative.LockAndDismount(volume))
                throw new InvalidOperationException("images.volume-in-use");

            try
            {
                var block = new byte[BlockSize];
                image.Seek(0, SeekOrigin.Begin);
                long position = 0;

                while (position < image.Length)
                {
                    var size = (int)Math.Min(BlockSize, image.Length - position);
                    await image.ReadExactlyAsync(block.AsMemory(0, size), cancellationToken);
                    // Zero blocks are written too, since the old contents must be replaced, not
                    // kept.
                    RandomAccess.Write(volume, block.AsSpan(0, size), position);
                    progress(position + size);
                    position += BlockSize;
                }

                RandomAccess.FlushToDisk(volume);
            }
            finally
            {
                // Unlocked whether the write finished, failed or was cancelled.
                VolumeNative.Unlock(volume);
            }

            return @$"{letter}:\";
        }
    }

    /// <summary>
    /// Where a restore must never write: the roots of the volumes holding the system, the
    /// program and its data, each of which can live on its own volume.
    /// </summary>
    public static IReadOnlyList<string> ProtectedRoots(string? dataDirectory) =>
    [
        .. new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.SystemDirectory,
                AppContext.BaseDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                dataDirectory ?? string.Empty,
            }
            .Where(p => p.Length > 0)
            .Select(p => Path.GetPathRoot(p) ?? string.Empty)
            .Where(r => r.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase),
    ];

    /// <summary>
    /// Why a restore must not overwrite this volume, or <c>null</c> when it may: the
    /// <c>target</c> is not a volume root, the volume is protected or holds system files,
    /// the image is not whole sectors, or the volume is smaller than the image.
    /// </summary>
    public static string? RefuseOverwrite(string target, long imageSize, IEnumerable<string> protectedRoots, long volumeSize, bool systemFiles)
    {
        if (!ImageBackupSource.IsVolumeRoot(target, out var letter))
            return "images.destination-invalid";

        // Protected roots are compared by drive letter only.
        if (protectedRoots.Any(root => ImageBackupSource.IsVolumeRoot(root, out var rootLetter) && rootLetter == letter)
            || systemFiles)
            return "images.volume-protected";
        // The image must be whole 512-byte sectors; zero or negative sizes are refused.
        if (imageSize <= 0 || imageSize % 512 != 0)
            return "images.image-invalid";

        // A volume exactly the image's size is accepted.
        return volumeSize < imageSize ? "images.volume-too-small" : null;
    }
}
