using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GalbeRa.Backup.Modules.Pbs.Format;

/// <summary>
/// Index of fixed-size-chunk data streams (<c>.fidx</c>), the device format of
/// PBS: a 4096-byte header — magic, UUID, creation date, an SHA-256 over the
/// digests, the total size and the chunk size — followed by one SHA-256 digest
/// of the encoded form of each chunk, in order. Only the last chunk may be
/// shorter than declared; the chunk count is deduced from the size.
/// </summary>
public sealed class FixedIndex
{
    /// <summary>Chunk size used for device images: 4&#160;MiB, as PBS itself.</summary>
    public const int DefaultChunkSize = 4 * 1024 * 1024;

    /// <summary>
    /// These eight bytes at offset 0 identify the format; Parse refuses anything else.
    /// </summary>
    private static readonly byte[] Magic =
        [0x2f, 0x7f, 0x41, 0xed, 0x91, 0xfd, 0x0f, 0xcd];

    /// <summary>Builds the index of an ordered set of chunk digests (32 bytes each).</summary>
    public FixedIndex(IReadOnlyList<byte[]> digests, ulong size, ulong chunkSize,
                      Guid uuid, DateTimeOffset created)
    {
        Digests = digests;
        Size = size;
        ChunkSize = chunkSize;
        Uuid = uuid;
        Created = created;
    }

    /// <summary>SHA-256 digest of each chunk, in order.</summary>
    public IReadOnlyList<byte[]> Digests { get; }

    /// <summary>Total size of the stream, in bytes.</summary>
    public ulong Size { get; }

    /// <summary>Declared size of the chunks, in bytes.</summary>
    public ulong ChunkSize { get; }

    /// <summary>Index identifier.</summary>
    public Guid Uuid { get; }

    /// <summary>Creation date of the index.</summary>
    public DateTimeOffset Created { get; }

    /// <summary>SHA-256 over the concatenation of the digests, as PBS declares it.</summary>
    public static byte[] ComputeChecksum(IEnumerable<byte[]> digests)
    {
        ArgumentNullException.ThrowIfNull(digests);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var digest in digests)
            hash.AppendData(digest);
        return hash.GetHashAndReset();
    }

    /// <summary>Reads and checks a fixed index, whether hand-made or from a server.</summary>
    public static FixedIndex Parse(ReadOnlySpan<byte> data)
    {
        // The header is 4096 bytes, and the rest must be whole 32-byte digests.
        if (data.Length < 4096 ||
            !data[..8].SequenceEqual(Magic) ||
            (data.Length - 4096) % 32 != 0)
            throw new InvalidDataException("Not a fixed index (.fidx).");

        var digests = new List<byte[]>();
        for (var location = 4096; location < data.Length; location += 32)
            digests.Add(data.Slice(location, 32).ToArray());
        // The checksum at bytes 32..64 is verified before the size fields are trusted.
        if (!data.Slice(32, 32).SequenceEqual(ComputeChecksum(digests)))
            throw new InvalidDataException("Fixed index checksum mismatch.");

        var size = BinaryPrimitives.ReadUInt64LittleEndian(data[64..72]);
        var chunkSize = BinaryPrimitives.ReadUInt64LittleEndian(data[72..80]);
        // Zero would divide by zero below; above 64 MiB the index is refused.
        if (chunkSize > 64u * 1024 * 1024 || chunkSize == 0)
            throw new InvalidDataException("Fixed index chunk size is out of range.");
        // This rounds up: 10 MiB in 4 MiB chunks is 2 + 1 = 3 digests, and a size of 0 expects
        // none.
        var expected = size / chunkSize + (ulong)(size % chunkSize > 0 ? 1 : 0);
        if (digests.Count != (long)expected)
            throw new InvalidDataException("Fixed index size does not match its chunks.");

        return new FixedIndex(digests, size, chunkSize,
            new Guid(data.Slice(8, 16), bigEndian: true),
            DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64LittleEndian(data[24..32])));
    }

    /// <summary>The index in PBS binary format, ready to send.</summary>
    public byte[] ToBytes()
    {
        // Bytes 80..4096 of the header stay zero.
        var bytes = new byte[4096 + Digests.Count * 32];
        Magic.CopyTo(bytes, 0);
        // Big-endian here must match Parse, or the UUID would not read back the same.
        Uuid.TryWriteBytes(bytes.AsSpan(8, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(24, 8), Created.ToUnixTimeSeconds());
        ComputeChecksum(Digests).CopyTo(bytes, 32);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(64, 8), Size);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(72, 8), ChunkSize);
        for (var i = 0; i < Digests.Count; i++)
            Digests[i].CopyTo(bytes, 4096 + i * 32);
        return bytes;
    }
}
