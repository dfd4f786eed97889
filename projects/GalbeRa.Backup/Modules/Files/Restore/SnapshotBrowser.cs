using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Files.Contracts;
using GalbeRa.Backup.Modules.Files.Pxar;
using Microsoft.Extensions.Logging;
// Explorer-style navigation. Each open snapshot keeps its archive in memory for
// minutes, so browsing does not reopen it from the chunk store every time; the
// pool is bounded and idle archives age out.
namespace GalbeRa.Backup.Modules.Files.Restore;

public sealed class SnapshotBrowser : IAsyncDisposable
{
    /// <summary>
    /// An archive unused for longer than this, with no users, is closed on the next acquire.
    /// </summary>
    static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(5);

    // Bounds protect the GUI process from pathological archives while leaving
    // ordinary NTFS/SYSVOL snapshots fully inspectable.
    const long MaxSearchedEntries = 5_000_000;
    /// <summary>
    /// 256 MiB (268,435,456 bytes) of estimated footprint for folders waiting on the search stack.
    /// </summary>
    const long MaxSearchStackBytes = 256L << 20;
    /// <summary>
    /// A soft bound: when every pooled archive is busy, the pool grows past it.
    /// </summary>
    const int MaxOpen = 4;
    /// <summary>
    /// Counts every readability check, passing or failing; it applies only when canRead is given.
    /// </summary>
    const int MaxCatalogChecks = 20_000;
    /// <summary>
    /// 128 MiB of cached listings per catalogue search; the cache is emptied whole when it would go
    /// over.
    /// </summary>
    const long MaxCheckCacheBytes = 128L << 20;
    private readonly TimeProvider _time;
    private readonly ILogger<SnapshotBrowser> _logger;
    /// <summary>
    /// Guards _open and every Users count. Each archive's own Gate serializes work on that archive.
    /// </summary>
    readonly SemaphoreSlim _lock = new(1, 1);
    readonly Dictionary<string, OpenArchive> _open = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile because the finally blocks in WithArchiveAsync read it without holding _lock.
    /// </summary>
    volatile bool _disposed;

    public SnapshotBrowser(TimeProvider time, ILogger<SnapshotBrowser> logger)
    {
        _time = time;
        _logger = logger;
    }

    public static ArchiveEntryDto ToDto(PxarEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var kind = entry.IsDirectory ? "Directory" : entry.IsSymlink ? "Link" : "File";
        // The root has an empty path and maps to an empty local path.
        return new ArchiveEntryDto(entry.Name, entry.Path, entry.Path.Length == 0 ? string.Empty : FilesBackupSource.ToLocalPath(entry.Path),
            kind, entry.Size, entry.ModifiedUtc);
    }

    public Task<BrowseResult> BrowseAsync(
        BackupTarget target, SnapshotReference snapshot, string path, JobKeys keys,
        Func<CancellationToken, Task<IBackupReader>> open,
        Func<byte[], bool, bool>? canRead,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(open);
        return WithArchiveAsync(CacheKey(target, snapshot, keys), open, async archive =>
        {
            var dir = await archive.Pxar.FindAsync(path, cancellationToken);
            // A missing path, a file and a hidden folder all give the same error, so hidden
            // folders cannot be told apart from absent ones.
            if (dir?.IsDirectory != true || !Visible(dir, canRead)) throw new InvalidOperationException("files.path-not-found");
            // Every ancestor folder must be readable too, as search and read require.
            if (canRead is not null && dir.Path.Length != 0)
            {
                var chain = await archive.ChainAsync(dir.Path, cancellationToken);
                // An empty chain means the path did not resolve.
                if (chain.Count == 0 || chain.Any(e => !Visible(e, canRead))) throw new InvalidOperationException("files.path-not-found");
            }
            var children = (await archive.Pxar.ListAsync(dir, cancellationToken)).Where(c => Visible(c, canRead));
            var at = dir.Path;
            var items = new List<ArchiveEntryDto>();
            // Folders first, then files: the order every shell listing uses.
            items.AddRange(children.OrderBy(c => c.IsDirectory ? 0 : 1).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).Select(ToDto));
            return new BrowseResult(at, items.AsReadOnly());
        }, cancellationToken);
    }

    // A catalogue saved beside the metadata makes this fast; a snapshot without
    // one walks the already-decoded index with a folder stack instead of
    // recursion, so match count never adds onto stack depth.
    public Task<SearchResult> SearchAsync(
        BackupTarget target, SnapshotReference snapshot, string query, int limit, JobKeys keys,
        Func<CancellationToken, Task<IBackupReader>> open,
        Func<byte[], bool, bool>? canRead,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(open);
        // Any * or ? makes the query a wildcard over the whole name; otherwise it is a
        // case-insensitive substring match.
        var pattern = query.Contains('*', StringComparison.Ordinal) || query.Contains('?', StringComparison.Ordinal);
        return WithArchiveAsync(CacheKey(target, snapshot, keys), open, async archive =>
        {
            var catalog = await archive.CatalogAsync(cancellationToken);
            if (catalog is not null)
            {
                // Ancestors come from the same decoded index as browsing, so a
                // catalog hit honors the same ACLs browsing does.
                return await SearchCatalogAsync(archive.Pxar, catalog, query, limit, canRead, cancellationToken);
            }
            var found = new List<ArchiveEntryDto>();
            var folders = new Stack<PxarEntry>();
            long visited = 0, stacked = 0;
            folders.Push(await archive.Pxar.RootAsync(cancellationToken));
            while (folders.TryPop(out var folder))
            {
                // The stack budget is kept by adding each visible child folder's footprint on push
                // and subtracting it on pop.
                stacked -= PxarReader.Footprint(folder);
                var siblings = await archive.Pxar.ListAsync(folder, cancellationToken);
                var children = siblings.Where(c => Visible(c, canRead)).ToList();
                // Hidden siblings are counted too, so they still spend the entry budget.
                visited += siblings.Count;
                stacked += children.Where(c => c.IsDirectory).Sum(PxarReader.Footprint);
                // Very large trees stop the walk early and report a truncated result.
                if (visited > MaxSearchedEntries || folders.Count > 500_000 || stacked > MaxSearchStackBytes)
                    return new SearchResult(found, true);
                foreach (var child in children)
                {
                    var hit = pattern
                        ? System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(query.AsSpan(), child.Name.AsSpan(), ignoreCase: true)
                        : child.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase);
                    if (hit)
                    {
                        // Exactly limit items are returned; one more hit only marks the result as
                        // truncated.
                        if (found.Count == limit) return new SearchResult(found, true);
                        found.Add(ToDto(child));
                    }
                }
                // Reversed so the first folders come off the stack first.
                foreach (var child in children.Where(c => c.IsDirectory).Reverse()) folders.Push(child);
            }
            return new SearchResult(found, false);
        }, cancellationToken);
    }

    public Task<FileReadResult> ReadFileAsync(
        BackupTarget target, SnapshotReference snapshot, string path, long offset, int count, JobKeys keys,
        Func<CancellationToken, Task<IBackupReader>> open,
        Func<byte[], bool, bool>? canRead,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(open);
        // count must be 1 to 1,048,576 bytes (1 MiB), which also keeps the array size cast below
        // in range.
        if (count is < 1 or > 1_048_576 || offset < 0) throw new InvalidOperationException("files.range-invalid");
        return WithArchiveAsync(CacheKey(target, snapshot, keys), open, async archive =>
        {
            // The resolved chain is cached on the archive: the previewer asks
            // once per chunk, so repeated reads of one file skip the index walk.
            var chain = await archive.ChainAsync(path, cancellationToken);
            if (chain.Count == 0 || chain.Any(e => !Visible(e, canRead))) throw new InvalidOperationException("files.path-not-found");
            var file = chain[^1];
            if (!file.IsFile) throw new InvalidOperationException("files.not-a-file");
            // An offset equal to the size is allowed and yields zero bytes.
            if (offset > file.Size) throw new InvalidOperationException("files.range-invalid");
            // For example, size 10, offset 4 and count 100 give a 6-byte buffer.
            var data = new byte[(int)Math.Min(count, file.Size - offset)];
            await using var content = archive.Pxar.OpenFile(file);
            content.Position = offset;
            await content.ReadExactlyAsync(data, cancellationToken);
            return new FileReadResult(file.Name, file.Size, file.ModifiedUtc, data);
        }, cancellationToken);
    }

    /// <summary>
    /// _disposed is set under the lock, so calls still running skip releasing the gates and the
    /// lock that this method tears down.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _lock.WaitAsync();
        _disposed = true;
        try
        {
            foreach (var archive in _open.Values) await archive.DisposeAsync();
            _open.Clear();
        }
        finally
        {
            _lock.Release();
        }
        _lock.Dispose();
    }

    /// Catalogued matches, trusted only where the metadata agrees: every
    /// ancestor folder and the item itself must pass the same ACL check that
    /// browsing applies, so a readable child still requires readable parent
    /// directories.
    static async Task<SearchResult> SearchCatalogAsync(
        PxarReader pxar, FilesCatalog.Index catalog, string query, int limit,
        Func<byte[], bool, bool>? canRead, CancellationToken cancellationToken)
    {
        var found = new List<ArchiveEntryDto>();
        // Siblings share most folders, so each folder's listing is fetched once
        // for the whole result rather than once per file or ACL check.
        var listings = new Dictionary<string, IReadOnlyList<PxarEntry>>(StringComparer.Ordinal);
        var root = await pxar.RootAsync(cancellationToken);
        long cached = 0;
        int checks = 0;
        foreach (var item in catalog.Matches(query, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (canRead is not null)
            {
                // The budget is checked before each readability test, so a query whose matches are
                // mostly hidden stops early and is reported as truncated.
                if (++checks > MaxCatalogChecks) return new SearchResult(found, true);
                if (!await Readable(item.Path)) continue;
            }
            // The limit applies only to readable matches.
            if (found.Count == limit) return new SearchResult(found, true);
            var kind = item.Kind switch
            {
                CatalogKind.Directory => "Directory",
                CatalogKind.Link => "Link",
                _ => "File",
            };
            found.Add(new ArchiveEntryDto(item.Name, item.Path, FilesBackupSource.ToLocalPath(item.Path),
                kind, item.Kind == CatalogKind.File ? item.Size : 0, item.ModifiedUtc));
        }
        return new SearchResult(found, false);

        /// Every ancestor folder and the item itself must be readable by the
        /// restoring account, exactly as Browse would show it.
        async Task<bool> Readable(string path)
        {
            // Listings are keyed by parent path, with the empty string for the root. a/b/c uses
            // the keys "", a, and a/b.
            var cursor = root;
            var prefix = string.Empty;
            foreach (var part in path.Split('/'))
            {
                if (!listings.TryGetValue(prefix, out var children))
                {
                    if (!cursor.IsDirectory) return false;
                    children = await pxar.ListAsync(cursor, cancellationToken);
                    var bytes = children.Sum(PxarReader.Footprint);
                    // The whole cache is emptied and this listing is still stored, so a single
                    // listing larger than the budget serves the current check.
                    if (cached + bytes > MaxCheckCacheBytes)
                    {
                        listings.Clear();
                        cached = 0;
                    }
                    listings[prefix] = children;
                    cached += bytes;
                }
                var entry = children.FirstOrDefault(c => c.Name == part);
                if (entry is null || !Visible(entry, canRead)) return false;
                cursor = entry;
                prefix = prefix.Length == 0 ? part : prefix + "/" + part;
            }
            return true;
        }
    }

    /// One cache entry per distinct backup destination + snapshot + credentials.
    /// The credentials are part of the key so a second account cannot read the
    /// archive a first account's restore left cached; they enter it hashed so
    /// the key can be logged.
    static string CacheKey(BackupTarget target, SnapshotReference snapshot, JobKeys keys)
        => $"{target.Id:N}|{target.Host}|{target.Port}|{target.Datastore}|{target.Namespace}|{target.Fingerprint}|{snapshot}|{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{keys}")))}";

    /// <summary>
    /// With no canRead there is no filtering, and the root is always visible. Otherwise network
    /// paths are always hidden, and every other entry is judged from its stored security descriptor
    /// and whether it is a folder.
    /// </summary>
    static bool Visible(PxarEntry entry, Func<byte[], bool, bool>? canRead)
        => canRead is null || entry.Path.Length == 0
            || (!FilesBackupSource.IsNetworkPath(entry.Path) && canRead(entry.XAttr("user.ntfs.security"), entry.IsDirectory));

    async Task<T> WithArchiveAsync<T>(
        string key, Func<CancellationToken, Task<IBackupReader>> open,
        Func<OpenArchive, Task<T>> work, CancellationToken cancellationToken)
    {
        // Users keeps the archive from eviction until the finally block below lowers it.
        var archive = await AcquireAsync(key, open, cancellationToken);
        try
        {
            await archive.Gate.WaitAsync(cancellationToken);
            try
            {
                return await work(archive);
            }
            finally
            {
                archive.LastUse = _time.GetUtcNow();
                // Disposal already tore the gate down.
                if (!_disposed) archive.Gate.Release();
            }
        }
        finally
        {
            if (!_disposed)
            {
                // Not cancellable, so the count always drops; an archive left with users is never
                // evicted.
                await _lock.WaitAsync(CancellationToken.None);
                archive.Users--;
                _lock.Release();
            }
        }
    }

    async Task<OpenArchive> AcquireAsync(
        string key, Func<CancellationToken, Task<IBackupReader>> open, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var now = _time.GetUtcNow();
            // Only archives with no users are closed, even when they are past the idle limit.
            foreach (var idle in _open.Where(o => now - o.Value.LastUse > IdleLimit && o.Value.Users == 0).ToList())
            {
                _open.Remove(idle.Key);
                await idle.Value.DisposeAsync();
                _logger.LogInformation("Closed idle snapshot {Snapshot}", idle.Key);
            }
            if (!_open.TryGetValue(key, out var archive))
            {
                // Close the least recently used idle archives to make room; when
                // every one is busy the pool grows past the bound for now.
                while (_open.Count >= MaxOpen)
                {
                    var oldest = _open.Where(o => o.Value.Users == 0).OrderBy(o => o.Value.LastUse).FirstOrDefault();
                    // A default pair has a null Value, meaning every archive is busy.
                    if (oldest.Value is null) break;
                    _open.Remove(oldest.Key);
                    await oldest.Value.DisposeAsync();
                }
                // Opening runs under _lock, so it serializes with every other acquire.
                var reader = await open(cancellationToken);
                try
                {
                    var files = await PxarArchive.OpenAsync(reader, cancellationToken);
                    archive = new OpenArchive(reader, files, now);
                    _open[key] = archive;
                }
                catch
                {
                    // Nothing is cached on failure, so the next call tries the open again.
                    await reader.DisposeAsync();
                    throw;
                }
            }
            archive.Users++;
            archive.LastUse = now;
            return archive;
        }
        finally
        {
            _lock.Release();
        }
    }

    sealed class OpenArchive(
            IBackupReader reader, PxarArchive files, DateTimeOffset now) : IAsyncDisposable
    {
        // Shared budget for decoded catalogues across all pooled archives; a
        // catalogue past it serves the current search only.
        const long MaxKeptCatalogs = 256L << 20;
        /// <summary>
        /// Static, so all pooled archives draw on one shared budget.
        /// </summary>
        static long _keptBytes;
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public DateTimeOffset LastUse { get; set; } = now;
        public int Users { get; set; }
        /// Serializes catalogue decodes across all archives, so concurrent
        /// searches never decode several catalogues at once.
        static readonly SemaphoreSlim ParseGate = new(1, 1);
        FilesCatalog.Index? _catalog;
        bool _catalogRead;
        List<PxarEntry>? _chain;
        string? _chainPath;

        public async Task<FilesCatalog.Index?> CatalogAsync(CancellationToken cancellationToken)
        {
            if (_catalogRead) return _catalog;
            // Set before reading, so a missing or unreadable catalogue is not retried. Later
            // searches then walk the pxar index.
            _catalogRead = true;
            // Snapshots without a catalogue search the pxar index instead.
            if (!reader.Contains("files.catalog.didx")) return null;
            await ParseGate.WaitAsync(cancellationToken);
            FilesCatalog.Index? catalog;
            try
            {
                await using var stream = await reader.OpenArchiveAsync("files.catalog.didx", cancellationToken);
                catalog = await FilesCatalog.Index.ReadAsync(stream, cancellationToken);
            }
            catch (InvalidDataException)
            {
                return null;
            }
            finally
            {
                ParseGate.Release();
            }
            // Keep it only while the shared budget allows.
            if (Interlocked.Add(ref _keptBytes, catalog.Footprint) <= MaxKeptCatalogs)
                _catalog = catalog;
            else
                Interlocked.Add(ref _keptBytes, -catalog.Footprint);
            // A catalogue that did not fit the budget is returned now. _catalog stays null, so
            // later searches on this archive walk the index.
            return catalog;
        }

        /// The entry chain for a path, resolved once per distinct path. Single-entry
        /// memo because a preview reads one file chunk by chunk.
        public async Task<IReadOnlyList<PxarEntry>> ChainAsync(string path, CancellationToken cancellationToken)
        {
            var cached = _chain;
            // Only one path is memoized, and a path that fails to resolve is not stored.
            if (cached is not null && string.Equals(_chainPath, path, StringComparison.Ordinal))
                return cached;
            var chain = new List<PxarEntry>();
            var current = await Pxar.RootAsync(cancellationToken);
            foreach (var part in path.Split('/'))
            {
                var child = current.IsDirectory
                    ? (await Pxar.ListAsync(current, cancellationToken)).FirstOrDefault(c => c.Name == part)
                    : null;
                if (child is null) return [];
                chain.Add(child);
                current = child;
            }
            _chain = chain;
            _chainPath = path;
            return chain;
        }

        public PxarReader Pxar => files.Reader;

        public async ValueTask DisposeAsync()
        {
            // The bytes the catalogue held stop counting against the budget.
            if (_catalog is not null)
            {
                // Only a kept catalogue was added to _keptBytes, so only a kept one is subtracted.
                Interlocked.Add(ref _keptBytes, -_catalog.Footprint);
                _catalog = null;
            }
            await files.DisposeAsync();
            await reader.DisposeAsync();
            Gate.Dispose();
        }
    }
}
