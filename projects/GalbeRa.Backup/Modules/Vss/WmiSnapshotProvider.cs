/*
 * Creates Windows volume shadow copies through WMI, one per distinct volume, and returns them as a
 * set that redirects paths onto the shadow devices and deletes the shadows when disposed. Each
 * created id goes into a ShadowLedger before it is used, and it leaves the ledger only after its
 * deletion succeeds. Ids already in the ledger at construction count as leftovers of earlier
 * processes. RemoveLeftoversAsync and each Create sweep them under one lock.
 */
using GalbeRa.Backup.Application.Abstractions;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Vss;

public sealed partial class WmiSnapshotProvider : ISnapshotProvider
{
    private const string Scope = "root\\cimv2";

    private readonly ILogger<WmiSnapshotProvider> _logger;
    private readonly ShadowLedger _ledger;
    /// <summary>
    /// Ledger contents captured once at construction. Only these ids count as orphans, so shadows
    /// this instance creates later are not swept while a set may still be using them.
    /// </summary>
    private readonly IReadOnlyList<string> _inherited;
    private readonly Lock _sweep = new();

    public WmiSnapshotProvider(ILogger<WmiSnapshotProvider> logger, IProductFolders folders)
    {
        ArgumentNullException.ThrowIfNull(folders);

        _logger = logger;
        _ledger = new ShadowLedger(folders.DataDirectory);
        _inherited = _ledger.List();
    }

    // A process that dies before disposing its shadows strands them: a shadow copy keeps an internal snapshot
    // of the volume alive, so the disk space persists for as long as the WMI object does, across processes.
    public Task RemoveLeftoversAsync(CancellationToken cancellationToken)
    {
        // No task starts when the ledger was empty at startup. The token can only prevent the task
        // from starting, because Sweep does not check it.
        return _inherited.Count == 0 ? Task.CompletedTask : Task.Run(() => Sweep(_inherited), cancellationToken);
    }

    public Task<IVolumeSnapshotSet> CreateAsync(
        IReadOnlyList<string> volumes,
        bool includeWriters,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(volumes);

        return Task.Run(() => (IVolumeSnapshotSet)Create(volumes, cancellationToken), cancellationToken);
    }

    public static string VolumeOf(string path)
    {
        // Example: "c:\data\a.txt" gives "C:\". That normalized root is the value passed to WMI
        // and the key of the set.
        return Path.GetPathRoot(Path.GetFullPath(path))?.ToUpperInvariant()
            ?? throw new ArgumentException("No volume for " + path + ".", nameof(path));
    }

    internal static string ShadowPath(string device, string relative)
    {
        // A volume root has an empty remainder and gives device + "\". "data\a.txt" gives device +
        // "\data\a.txt".
        return relative.Length == 0 ? device + "\\" : device + "\\" + relative;
    }

    /// <summary>
    /// Accepts only a braced GUID. Ledger entries that fail this test are dropped in SweepLocked
    /// without ever reaching a WQL query.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^\\{[0-9A-Fa-f]{8}-([0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}\\}$")]
    private static partial System.Text.RegularExpressions.Regex ShadowId();

    /// <summary>
    /// Backslashes are escaped before quotes so the value fits inside a single-quoted WQL literal.
    /// The reverse order would double the backslash added before each quote.
    /// </summary>
    private static string WqlLiteral(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");

    private ShadowSet Create(IReadOnlyList<string> volumes, CancellationToken cancellationToken)
    {
        SweepOrphans();

        var set = new ShadowSet(_logger, _ledger);
        try
        {
            // Paths on the same volume collapse into one entry, so "C:\a" and "c:\b" produce a
            // single shadow of "C:\".
            var ordered = volumes.Select(VolumeOf).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var volume in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();

                using var management = new System.Management.ManagementClass(Scope, "Win32_ShadowCopy", null);
                using var parameters = management.GetMethodParameters("Create");
                parameters["Volume"] = volume;
                parameters["Context"] = "ClientAccessible";

                using var result = management.InvokeMethod("Create", parameters, null);
                // Any nonzero code aborts the whole set. The exception reaches the catch below,
                // which deletes the shadows already created.
                var returnValue = Convert.ToUInt32(result["ReturnValue"], System.Globalization.CultureInfo.InvariantCulture);
                if (returnValue != 0)
                {
                    throw new InvalidOperationException(
                        $"vss.create-failed: {volume} (Win32_ShadowCopy.Create {returnValue})");
                }

                var id = (string)result["ShadowID"];
                // Recorded before the lookup can fail, so a crash from here on leaves the id for a
                // later process to sweep.
                _ledger.Add(id);

                // The return value carries no device path: it has to be read back from the object it named.
                using var searcher = new System.Management.ManagementObjectSearcher(
                    Scope, "SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID='" + WqlLiteral(id) + "'");
                // Single throws unless exactly one shadow has this id, and that failure also lands
                // in the catch.
                var device = searcher.Get().Cast<System.Management.ManagementObject>()
                    .Select(o => (string)o["DeviceObject"]).Single();

                set.Add(volume, id, device);
                _logger.LogInformation("VSS snapshot {ShadowId} of {Volume} created ({Device})", id, volume, device);
            }

            return set;
        }
        catch
        {
            set.DeleteAll();
            throw;
        }
    }

    /// <summary>
    /// Intersecting with the current ledger drops inherited ids already removed by an earlier
    /// sweep. It still retries ids whose deletion failed.
    /// </summary>
    private void SweepOrphans() => Sweep(_ledger.List().Intersect(_inherited, StringComparer.OrdinalIgnoreCase).ToList());

    private void Sweep(IReadOnlyList<string> recorded)
    {
        if (recorded.Count == 0)
        {
            return;
        }

        // Serializes the background sweep from RemoveLeftoversAsync with the sweeps made by
        // Create.
        using (_sweep.EnterScope())
        {
            SweepLocked(recorded);
        }
    }

    private void SweepLocked(IReadOnlyList<string> recorded)
    {
        var gone = new List<string>();
        foreach (var id in recorded)
        {
            if (!ShadowId().IsMatch(id))
            {
                gone.Add(id);
                continue;
            }

            // A query that finds nothing also counts as success, because the shadow is already
            // gone. Its entry is then dropped without logging.
            if (TryDeleteShadow(id, _logger, out var existed))
            {
                gone.Add(id);
                if (existed)
                {
                    _logger.LogInformation("Deleted orphan VSS snapshot {ShadowId} left by a previous run", id);
                }
            }
        }

        // Ids whose deletion threw stay recorded and are retried by a later sweep or process.
        _ledger.Remove(gone);
    }

    private static bool TryDeleteShadow(string id, ILogger logger, out bool existed)
    {
        existed = false;
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                Scope, "SELECT * FROM Win32_ShadowCopy WHERE ID='" + WqlLiteral(id) + "'");
            foreach (System.Management.ManagementObject instance in searcher.Get())
            {
                using (instance)
                {
                    existed = true;
                    instance.Delete();
                }
            }

            return true;
        }
        catch (System.Management.ManagementException exception)
        {
            logger.LogWarning(exception, "VSS snapshot {ShadowId} could not be deleted", id);
            return false;
        }
    }

    /// <summary>
    /// Holds the shadows of one Create call, keyed by volume. MapPath redirects paths on those
    /// volumes and returns other paths unchanged as full paths.
    /// </summary>
    private sealed class ShadowSet(ILogger logger, ShadowLedger ledger) : IVolumeSnapshotSet, IAsyncDisposable
    {
        private readonly Dictionary<string, (string Id, string Device)> _shadows
            = new(StringComparer.OrdinalIgnoreCase);

        public void Add(string volume, string id, string device) => _shadows[volume] = (id, device);

        public string MapPath(string originalPath)
        {
            var full = Path.GetFullPath(originalPath);
            var volume = WmiSnapshotProvider.VolumeOf(full);
            if (!_shadows.TryGetValue(volume, out var shadow))
            {
                return full;
            }

            // Example: "c:\data\a.txt" has volume "C:\" of length 3, so the remainder "data\a.txt"
            // is appended to the shadow's device.
            return WmiSnapshotProvider.ShadowPath(shadow.Device, full[volume.Length..]);
        }

        public ValueTask DisposeAsync()
        {
            DeleteAll();
            return ValueTask.CompletedTask;
        }

        public void DeleteAll()
        {
            var deleted = new List<string>();
            foreach (var (volume, (id, _)) in _shadows)
            {
                if (WmiSnapshotProvider.TryDeleteShadow(id, logger, out _))
                {
                    deleted.Add(id);
                }
                else
                {
                    logger.LogWarning("VSS snapshot {ShadowId} of {Volume} could not be deleted", id, volume);
                }
            }

            // Only successful deletions leave the ledger. Clearing the map makes any later
            // DeleteAll call do nothing.
            ledger.Remove(deleted);
            _shadows.Clear();
        }
    }
}
