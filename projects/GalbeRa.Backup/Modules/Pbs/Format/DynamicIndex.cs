using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GalbeRa.Backup.Modules.Pbs.Format;

/// <summary>One chunk of a dynamic index: where it ends in the stream and its digest.</summary>
public sealed record DynamicIndexEntry(ulong EndOffset, byte[] Digest);

/// <summary>
/// Index of variable-size-chunk data streams (<c>.didx</c>), the archive
/// format of PBS: a 4096-byte header — magic, UUID, creation date and an
/// SHA-256 over the entries — followed by one 40-byte entry per chunk, the
/// little-endian end offset of the chunk in the stream then its digest.
/// </summary>
public sealed class DynamicIndex
{
    private const int HeaderSize = 4096;
    private const int EntrySize = 40;

    private static readonly byte[] Magic =
        [0x1c, 0x91, 0x4e, 0xa5, 0x19, 0xba, 0xb3, 0xcd];

    private DynamicIndex(IReadOnlyList<DynamicIndexEntry> entries, Guid uuid, DateTimeOffset created)
    {
        Entries = entries;
        Uuid = uuid;
        Created = created;
    }

    /// <summary>The chunks, in stream order.</summary>
    public IReadOnlyList<DynamicIndexEntry> Entries { get; }

    /// <summary>Index identifier.</summary>
    public Guid Uuid { get; }

    /// <summary>Creation date of the index.</summary>
    public DateTimeOffset Created { get; }

    /// <summary>SHA-256 over each entry as stored, <c>le64(end offset) ‖ digest</c>, as PBS declares it.</summary>
    public static byte[] ComputeChecksum(IEnumerable<DynamicIndexEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> end = stackalloc byte[8];
        foreach (var entry in entries)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(end, entry.EndOffset);
            hash.AppendData(end);
            hash.AppendData(entry.Digest);
        }
        return hash.GetHashAndReset();
    }

    /// <summary>Reads and checks a dynamic index, whether hand-made or from a server.</summary>
    public static DynamicIndex Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize ||
            !data[..8].SequenceEqual(Magic) ||
            (data.Length - HeaderSize) % EntrySize != 0)
            throw new InvalidDataException("Not a dynamic index (.didx).");

        var entries = new List<DynamicIndexEntry>();
        for (var location = HeaderSize; location < data.Length; location += EntrySize)
            entries.Add(new DynamicIndexEntry(
                BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(location, 8)),
                data.Slice(location + 8, 32).ToArray()));
        if (!data.Slice(32, 32).SequenceEqual(ComputeChecksum(entries)))
            throw new InvalidDataException("Dynamic index checksum mismatch.");

        return new DynamicIndex(entries,
            new Guid(data.Slice(8, 16), bigEndian: true),
            DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64LittleEndian(data[24..32])));
    }
}
