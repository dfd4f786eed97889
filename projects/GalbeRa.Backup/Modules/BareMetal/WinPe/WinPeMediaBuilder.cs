/*
 * Builds a bootable WinPE ISO from the Windows ADK. BuildMediaAsync checks the output path and
 * gets the ADK file locations from AdkLocator. It copies the ADK media tree and boot.wim into a
 * per-build staging folder under the product work directory, optionally customizes the staged
 * boot.wim, and adds any extra files. It then runs oscdimg on the staged tree to write the ISO.
 * The staging folder is removed afterwards unless the request asks to keep it.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Modules.BareMetal.WinPe;

public sealed record WinPeMediaFile(string SourcePath, string MediaRelativePath);

public sealed record WinPeMediaRequest(
    string OutputIsoPath,
    string Architecture = "amd64",
    string Language = "en-us",
    IReadOnlyList<WinPeMediaFile>? ExtraFiles = null,
    IReadOnlyList<WinPeMediaFile>? BootImageFiles = null,
    IReadOnlyList<string>? StartupCommands = null,
    IReadOnlyList<string>? Drivers = null,
    bool KeepWorkingDirectory = false
);

public sealed record WinPeMediaResult(string IsoPath, long SizeBytes, string Architecture);

public sealed class WinPeMediaBuilder(
    IProductFolders folders,
    AdkLocator adk,
    WinPeBootImageCustomizer customizer,
    ILogger<WinPeMediaBuilder> logger
)
{
    public async Task<WinPeMediaResult> BuildMediaAsync(WinPeMediaRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var iso = Path.GetFullPath(request.OutputIsoPath);
        // The fully-qualified check runs on the raw request path, so "pe.iso" is rejected even
        // though GetFullPath would resolve it. "D:\out\pe.ISO" passes because the extension
        // comparison ignores case.
        if (!Path.IsPathFullyQualified(request.OutputIsoPath) || !iso.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("baremetal.iso-path-invalid");
        var paths = adk.Locate(request.Architecture, request.Language);
        Directory.CreateDirectory(Path.GetDirectoryName(iso)!);
        // The "N" format gives 32 hex digits with no dashes, so each build gets its own staging
        // folder and concurrent builds do not collide.
        var work = Path.Combine(folders.WorkDirectory, "winpe-" + Guid.NewGuid().ToString("N")); var media = Path.Combine(work, "media");
        try
        {
            Directory.CreateDirectory(media); Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "Building WinPE media ({Architecture}) in {Work}", request.Architecture, work);
            await Task.Run(() => CopyDirectory(paths.MediaDirectory, media,
                cancellationToken), cancellationToken);
            // The customizer gets the staged copy of boot.wim, so the ADK's own boot.wim is never
            // modified.
            var sources = Path.Combine(media, "sources"); Directory.CreateDirectory(sources); var bootWim = Path.Combine(sources, "boot.wim"); File.Copy(paths.BootWim, bootWim, true);
            // Customization runs only when at least one of the three lists is non-empty. Null
            // lists are passed to the customizer as empty arrays.
            if ((request.BootImageFiles?.Count ?? 0) > 0 || (request.StartupCommands?.Count ?? 0) > 0 || (request.Drivers?.Count ?? 0) > 0) await customizer.CustomizeAsync(bootWim, request.BootImageFiles ?? Array.Empty<WinPeMediaFile>(), request.StartupCommands ?? Array.Empty<string>(), request.Drivers ?? Array.Empty<string>(), cancellationToken);
            // Extra files are placed after the ADK tree is copied, so they can overwrite ADK files
            // before the ISO is built from the staged media.
            PlaceExtraFiles(request.ExtraFiles, media); await BuildIsoAsync(paths, media, iso, cancellationToken);
            // A zero-length ISO is treated as a failure even when oscdimg exited with code 0.
            var size = new FileInfo(iso).Length; if (size <= 0) throw new InvalidOperationException("baremetal.iso-empty"); Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "WinPE media built: {Iso} ({Size} bytes)", iso, size);
            return new WinPeMediaResult(iso, size, request.Architecture);
        }
        finally { if (!request.KeepWorkingDirectory) TryDeleteDirectory(work); }
    }
    private void PlaceExtraFiles(IReadOnlyList<WinPeMediaFile>? files, string media)
    {
        // The trailing separator stops a sibling such as "media2" from passing the prefix check
        // below.
        if (files is null) return; var root = Path.GetFullPath(media) + Path.DirectorySeparatorChar;
        foreach (var file in files)
        {
            // Rooted paths are rejected before combining, because Path.Combine would discard the
            // media folder for them.
            if (Path.IsPathRooted(file.MediaRelativePath)) throw new InvalidOperationException("baremetal.media-file-invalid");
            // The resolved path must stay under the media root. For example, "..\x.txt" resolves
            // outside it and throws.
            var destination = Path.GetFullPath(Path.Combine(media, file.MediaRelativePath)); if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("baremetal.media-file-invalid"); if (!File.Exists(file.SourcePath)) throw new InvalidOperationException("baremetal.media-file-missing");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(file.SourcePath, destination, true);
        }
    }
    private async Task BuildIsoAsync(AdkLocator.AdkPaths paths, string media, string iso, CancellationToken cancellationToken)
    {
        // etfsboot.com (BIOS) en premiere position, puis efisys.bin (UEFI).
        var bootParameters = $"-bootdata:2#p0,e,b{Path.GetFileName(paths.EtfsBoot)}#pEF,e,b{Path.GetFileName(paths.EfiSys)}";
        using var process = new Process { StartInfo = new ProcessStartInfo(paths.Oscdimg) { ArgumentList = { "-m", "-o", "-u2", "-udfver102", bootParameters, media, iso }, WorkingDirectory = Path.GetDirectoryName(paths.Oscdimg)!, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true } };
        // Both output streams are read concurrently before waiting, so a full pipe cannot block
        // oscdimg.
        process.Start(); var stderr = process.StandardError.ReadToEndAsync(cancellationToken); var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The linked token fires on caller cancellation or after ten minutes. Both cases kill
            // oscdimg and are reported as baremetal.oscdimg-timeout.
            timeout.CancelAfter(OscdimgTimeout);
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { TryKill(process); throw new InvalidOperationException("baremetal.oscdimg-timeout"); }
        }
        await stdout;
        // Standard error is awaited only on failure, to log it alongside the exit code.
        if (process.ExitCode != 0) { Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, "oscdimg failed ({Code}): {Error}", process.ExitCode, await stderr); throw new InvalidOperationException("baremetal.oscdimg-failed"); }
    }
    private static readonly TimeSpan OscdimgTimeout = TimeSpan.FromMinutes(10);
    private static void CopyDirectory(string source, string destination,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destination);
        // Directories are created first so empty ones are preserved. Files are then copied with
        // overwrite.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.Combine(destination,
                Path.GetRelativePath(source, directory)));
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(destination,
                Path.GetRelativePath(source, file)), true);
        }
    }
    private static void TryKill(Process process)
    {
        // Kill(true) ends the whole process tree. The exception is swallowed when the process
        // exits between the check and the kill.
        try { if (!process.HasExited) process.Kill(true); }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// Deletion failures are only logged as a warning, so cleanup never replaces the build's result
    /// or its exception.
    /// </summary>
    private void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, ex, "WinPE staging folder {Path} could not be deleted", path); } }
}
