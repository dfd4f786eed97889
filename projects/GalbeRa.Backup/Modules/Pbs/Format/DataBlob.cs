using System.Buffers.Binary;
using System.IO.Hashing;
using GalbeRa.Backup.Modules.Pbs.Crypto;
using ZstdSharp;

namespace GalbeRa.Backup.Modules.Pbs.Format;

/// <summary>
/// The blob of PBS, the form of every chunk and of every <c>.blob</c> file:
/// an 8-byte magic naming the kind, the CRC-32 (IEEE, little-endian) of what
/// follows the header, then for an encrypted blob the 16-byte IV and the
/// 16-byte GCM tag, then the payload — zstd-compressed when that is shorter,
/// and compressed before it is encrypted.
/// </summary>
public static class DataBlob
{
    /// <summary>First 8 bytes of SHA-256 of «Proxmox Backup uncompressed blob v1.0».</summary>
    private static ReadOnlySpan<byte> UncompressedMagic => [66, 171, 56, 7, 190, 131, 112, 161];

    /// <summary>First 8 bytes of SHA-256 of «Proxmox Backup zstd compressed blob v1.0».</summary>
    private static ReadOnlySpan<byte> CompressedMagic => [49, 185, 88, 66, 111, 182, 163, 127];

    /// <summary>First 8 bytes of SHA-256 of «Proxmox Backup encrypted blob v1.0».</summary>
    private static ReadOnlySpan<byte> EncryptedMagic => [123, 103, 133, 190, 34, 45, 76, 240];

    /// <summary>First 8 bytes of SHA-256 of «Proxmox Backup zstd compressed encrypted blob v1.0».</summary>
    private static ReadOnlySpan<byte> EncryptedCompressedMagic => [230, 89, 27, 191, 11, 191, 216, 11];

    /// <summary>
    /// 8 bytes of magic and 4 of CRC.
    /// </summary>
    private const int HeaderSize = 12;
    /// <summary>
    /// The IV and GCM tag follow the plain header; with both 16 bytes, as the class describes, that
    /// is 44.
    /// </summary>
    private const int EncryptedHeaderSize = HeaderSize + CryptConfig.IvSize + CryptConfig.TagSize;

    /// <summary>
    /// Encodes data as a blob: encrypted when <paramref name="crypt"/> is given,
    /// compressed (zstd, level 1) when asked and only if that makes it shorter.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<byte> data, CryptConfig? crypt, bool compress)
    {
        byte[]? compressed = null;
        if (compress)
        {
            using var compressor = new Compressor(1);
            var packed = compressor.Wrap(data);
            // Kept only if strictly shorter; at equal size the data stays uncompressed, and the
            // magic records which.
            if (packed.Length < data.Length)
                compressed = packed.ToArray();
        }

        ReadOnlySpan<byte> payload = compressed ?? data;
        byte[] blob;
        if (crypt is null)
        {
            blob = new byte[HeaderSize + payload.Length];
            (compressed is null ? UncompressedMagic : CompressedMagic).CopyTo(blob);
            payload.CopyTo(blob.AsSpan(HeaderSize));
        }
        else
        {
            var (iv, tag, ciphertext) = crypt.Encrypt(payload);
            blob = new byte[EncryptedHeaderSize + ciphertext.Length];
            (compressed is null ? EncryptedMagic : EncryptedCompressedMagic).CopyTo(blob);
            iv.CopyTo(blob, HeaderSize);
            tag.CopyTo(blob, HeaderSize + CryptConfig.IvSize);
            ciphertext.CopyTo(blob, EncryptedHeaderSize);
        }

        // The CRC covers only what follows the header: payload or ciphertext, not the IV or tag.
        var start = crypt is null ? HeaderSize : EncryptedHeaderSize;
        // Bytes 8 to 11, between the magic and the IV.
        BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(8, 4), Crc32.HashToUInt32(blob.AsSpan(start)));
        return blob;
    }

    /// <summary>
    /// Checks the magic and the CRC of a blob and returns its data, decrypted
    /// with <paramref name="crypt"/> when the blob is encrypted and decompressed
    /// when it is compressed; refuses data larger than <paramref name="maximumSize"/>.
    /// </summary>
    public static byte[] Decode(byte[] blob, int maximumSize, CryptConfig? crypt = null)
    {
        ArgumentNullException.ThrowIfNull(blob);
        // A blob shorter than 8 bytes matches no magic and is refused.
        var magic = blob.AsSpan(0, Math.Min(8, blob.Length));
        var encrypted = magic.SequenceEqual(EncryptedMagic) || magic.SequenceEqual(EncryptedCompressedMagic);
        var compressed = magic.SequenceEqual(CompressedMagic) || magic.SequenceEqual(EncryptedCompressedMagic);
        if (!encrypted && !compressed && !magic.SequenceEqual(UncompressedMagic))
            throw new InvalidDataException("Not a data blob: unknown magic.");

        var start = encrypted ? EncryptedHeaderSize : HeaderSize;
        if (blob.Length < start)
            throw new InvalidDataException("Data blob is shorter than its header.");
        // Checked before decryption, so a corrupted blob is reported without using the key.
        if (BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(8, 4)) != Crc32.HashToUInt32(blob.AsSpan(start)))
            throw new InvalidDataException("Data blob has a wrong CRC checksum.");

        var payload = blob[start..];
        if (encrypted)
        {
            if (crypt is null)
                throw new InvalidOperationException("The data blob is encrypted and no key was given.");
            payload = crypt.Decrypt(blob.AsSpan(HeaderSize, CryptConfig.IvSize),
                blob.AsSpan(HeaderSize + CryptConfig.IvSize, CryptConfig.TagSize), payload);
        }

        // The size limit applies to the data after decryption.
        if (!compressed)
        {
            if (payload.Length > maximumSize)
                throw new InvalidDataException($"Data blob holds more than {maximumSize} bytes.");
            return payload;
        }

        // Read at most one byte past the limit, so a small blob cannot expand without bound.
        using var zstd = new DecompressionStream(new MemoryStream(payload, writable: false));
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        // Each read is capped at what remains up to maximumSize + 1: with a limit of 100 000 and
        // 99 000 written, at most 1 001 are read, and the extra byte reveals the overflow.
        while ((read = zstd.Read(buffer, 0, (int)Math.Min(buffer.Length, maximumSize + 1L - output.Length))) > 0)
        {
            output.Write(buffer, 0, read);
            if (output.Length > maximumSize)
                throw new InvalidDataException($"Data blob holds more than {maximumSize} bytes.");
        }

        return output.ToArray();
    }
}
