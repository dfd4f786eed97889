using System.Buffers.Binary;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text;

namespace GalbeRa.Stubs.Pbs;

/// <summary>An error answered to the client: its HTTP status and message (PBS answers 400 unless told).</summary>
internal sealed class PbsError( string message, int status = 400 ) : Exception( message )
{
    public int Status { get; } = status;
}

/// <summary>
/// The PBS file formats the server side sees: data blobs (magic, CRC-32, optional zstd, or AES-256-GCM that only
/// the client can open) and the .didx/.fidx indexes (4096-byte header: magic, uuid, ctime, index csum at 32; the
/// fixed one also size at 64 and chunk size at 72). Each magic is the first 8 bytes of the SHA-256 of its name.
/// </summary>
internal static class Formats
{
    public const int HeaderSize = 4096;
    public const int MaxChunk = 16 * 1024 * 1024;

    public static readonly byte[] Uncompressed = Magic( "Proxmox Backup uncompressed blob v1.0" );
    public static readonly byte[] Compressed = Magic( "Proxmox Backup zstd compressed blob v1.0" );
    public static readonly byte[] Encrypted = Magic( "Proxmox Backup encrypted blob v1.0" );
    public static readonly byte[] EncryptedCompressed = Magic( "Proxmox Backup zstd compressed encrypted blob v1.0" );
    public static readonly byte[] FixedIndexMagic = Magic( "Proxmox Backup fixed sized chunk index v1.0" );
    public static readonly byte[] DynamicIndexMagic = Magic( "Proxmox Backup dynamic sized chunk index v1.0" );

    private static byte[] Magic( string name ) => SHA256.HashData( Encoding.UTF8.GetBytes( name ) )[..8];

    /// <summary>Checks a blob's magic and CRC; the decoded data when it is not encrypted, else null.</summary>
    public static byte[]? CheckBlob( byte[] blob, int maximumSize = MaxChunk )
    {
        ReadOnlySpan<byte> magic = blob.AsSpan( 0, Math.Min( 8, blob.Length ) );
        bool encrypted = magic.SequenceEqual( Encrypted ) || magic.SequenceEqual( EncryptedCompressed );
        if (!encrypted && !magic.SequenceEqual( Uncompressed ) && !magic.SequenceEqual( Compressed ))
        {
            throw new PbsError( "blob has an unknown magic." );
        }

        int header = encrypted ? 12 + 16 + 16 : 12;
        if (blob.Length < header)
        {
            throw new PbsError( "blob is too small." );
        }

        if (Crc32.HashToUInt32( blob.AsSpan( header ) ) != BinaryPrimitives.ReadUInt32LittleEndian( blob.AsSpan( 8 ) ))
        {
            throw new PbsError( "blob has wrong CRC checksum." );
        }

        if (encrypted)
        {
            return null;
        }

        if (magic.SequenceEqual( Uncompressed ))
        {
            return blob[header..];
        }

        using ZstdSharp.DecompressionStream zstd = new( new MemoryStream( blob, header, blob.Length - header ) );
        using MemoryStream output = new();
        byte[] buffer = new byte[81920];
        int read;
        while ((read = zstd.Read( buffer )) > 0)
        {
            output.Write( buffer, 0, read );
            if (output.Length > maximumSize)
            {
                throw new PbsError( "blob decodes to more than allowed." );
            }
        }

        return output.ToArray();
    }

    /// <summary>A .didx file of entries (end offset, digest); its csum = SHA-256 over le64(end) ‖ digest.</summary>
    public static byte[] DynamicIndex( IReadOnlyList<(ulong End, byte[] Digest)> entries, out byte[] csum )
    {
        byte[] file = new byte[HeaderSize + entries.Count * 40];
        for (int i = 0; i < entries.Count; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian( file.AsSpan( HeaderSize + i * 40 ), entries[i].End );
            entries[i].Digest.CopyTo( file, HeaderSize + i * 40 + 8 );
        }

        csum = SHA256.HashData( file.AsSpan( HeaderSize ) );
        WriteHeader( file, DynamicIndexMagic, csum );
        return file;
    }

    /// <summary>A .fidx file of digests in order; its csum = SHA-256 over the digests.</summary>
    public static byte[] FixedIndex( IReadOnlyList<byte[]> digests, ulong size, ulong chunkSize, out byte[] csum )
    {
        byte[] file = new byte[HeaderSize + digests.Count * 32];
        for (int i = 0; i < digests.Count; i++)
        {
            digests[i].CopyTo( file, HeaderSize + i * 32 );
        }

        csum = SHA256.HashData( file.AsSpan( HeaderSize ) );
        WriteHeader( file, FixedIndexMagic, csum );
        BinaryPrimitives.WriteUInt64LittleEndian( file.AsSpan( 64 ), size );
        BinaryPrimitives.WriteUInt64LittleEndian( file.AsSpan( 72 ), chunkSize );
        return file;
    }

    /// <summary>The chunks (digest, size) an index file names; null for a file that is not an index.</summary>
    public static List<(byte[] Digest, uint Size)>? IndexChunks( string name, byte[] file )
    {
        bool isFixed = name.EndsWith( ".fidx", StringComparison.Ordinal );
        if (!isFixed && !name.EndsWith( ".didx", StringComparison.Ordinal ))
        {
            return null;
        }

        int entry = isFixed ? 32 : 40;
        if (file.Length < HeaderSize || (file.Length - HeaderSize) % entry != 0
            || !file.AsSpan( 0, 8 ).SequenceEqual( isFixed ? FixedIndexMagic : DynamicIndexMagic ))
        {
            throw new PbsError( $"index '{name}' is damaged." );
        }

        int count = (file.Length - HeaderSize) / entry;
        ulong size = BinaryPrimitives.ReadUInt64LittleEndian( file.AsSpan( 64 ) );
        ulong chunkSize = BinaryPrimitives.ReadUInt64LittleEndian( file.AsSpan( 72 ) );
        List<(byte[], uint)> chunks = new( count );
        ulong start = 0;
        for (int i = 0; i < count; i++)
        {
            int at = HeaderSize + i * entry;
            ulong end = isFixed
                ? Math.Min( size, (ulong)(i + 1) * chunkSize )
                : BinaryPrimitives.ReadUInt64LittleEndian( file.AsSpan( at ) );
            byte[] digest = file.AsSpan( isFixed ? at : at + 8, 32 ).ToArray();
            chunks.Add( (digest, (uint)(end - start)) );
            start = end;
        }

        return chunks;
    }

    private static void WriteHeader( byte[] file, byte[] magic, byte[] csum )
    {
        magic.CopyTo( file, 0 );
        Guid.NewGuid().TryWriteBytes( file.AsSpan( 8, 16 ), bigEndian: true, out _ );
        BinaryPrimitives.WriteInt64LittleEndian( file.AsSpan( 24 ), DateTimeOffset.UtcNow.ToUnixTimeSeconds() );
        csum.CopyTo( file, 32 );
    }
}
