using System.Text.Json;

namespace GalbeRa.Backup.Modules.Vss;

/// <summary>
/// Records the shadow-copy ids this product has created, so a previous run that crashed can be cleaned up
/// by the next one. A shadow copy that outlives its consumer keeps an internal snapshot of the volume alive
/// and permanently eats disk space.
/// </summary>
public sealed class ShadowLedger
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// The lock orders read-modify-write within this instance only.
    /// </summary>
    private readonly Lock _lock = new();

    public ShadowLedger(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "vss-shadows.json");
    }

    public void Add(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        using (_lock.EnterScope())
        {
            var ids = Read();
            // A null set means the file could not be read. The id is then not recorded, and
            // nothing is written over the file.
            if (ids?.Add(id) == true)
            {
                Write(ids);
            }
        }
    }

    public void Remove(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);

        using (_lock.EnterScope())
        {
            var recorded = Read();
            if (recorded is null)
            {
                return;
            }

            var before = recorded.Count;
            // The file is rewritten only when an id was actually removed.
            recorded.ExceptWith(ids);
            if (recorded.Count != before)
            {
                Write(recorded);
            }
        }
    }

    public IReadOnlyList<string> List()
    {
        using (_lock.EnterScope())
        {
            return [.. Read() ?? []];
        }
    }

    /// <summary>The recorded ids; null while the ledger cannot be read, so that nothing overwrites it.</summary>
    private HashSet<string>? Read()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            var ids = JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path));
            return ids is null ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unparsable JSON counts as empty, so the next write replaces it. I/O and access
            // errors give null, so callers leave the file alone.
            return exception is JsonException ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : null;
        }
    }

    private void Write(HashSet<string> ids)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The content is written to a unique temporary file, then moved over the ledger. Readers
        // see either the old content or the new content in full.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize<string[]>([.. ids], Json));
        File.Move(temporary, _path, overwrite: true);
    }
}
