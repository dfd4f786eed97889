/*
 * Tests the PBS data formats directly, with no server. Data blobs are checked for their header
 * magic, compression, encryption and corruption checks. Dynamic and fixed chunk indexes are
 * checked against headers and checksums built by hand. The content-defined chunker is checked for
 * its cut points and size bounds. The backup manifest is checked for signing, JSON round trips and
 * verification. Inputs come from seeded Random instances, so every run sees the same bytes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using GalbeRa.Backup.Modules.Pbs.Crypto;
using GalbeRa.Backup.Modules.Pbs.Format;
using Org.BouncyCastle.Crypto.Generators;

namespace GalbeRa.Backup.Tests.Pbs;

// The PBS data formats the backup session writes and the reader opens: blobs, indexes, chunker, manifest.
public sealed class PbsFormatTests
{
    /// <summary>
    /// A fixed 32-byte key holding the bytes 1 to 32.
    /// </summary>
    static readonly CryptConfig Crypt = new(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());

    /// <summary>
    /// Seeded, so the same length and seed always give the same bytes; without a seed argument, the
    /// seed is 7.
    /// </summary>
    static byte[] Random(int length, int seed = 7)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>
    /// The first 8 bytes of the SHA-256 of the format name, set inside a fixed ASCII text; the
    /// encoders must write exactly these bytes.
    /// </summary>
    static byte[] MagicOf(string name) => SHA256.HashData(Encoding.ASCII.GetBytes($"Proxmox Backup {name} v1.0"))[..8];

    [Fact]
    public void Blob_magics_are_the_first_bytes_of_the_hash_of_their_names_and_compression_is_kept_only_when_shorter()
    {
        var noise = Random(4096);
        var zeros = new byte[4096];
        // Random bytes do not shrink, so even when compression is asked for, the blob is stored
        // uncompressed and carries the uncompressed magic.
        Assert.Equal(MagicOf("uncompressed blob"), DataBlob.Encode(noise, null, compress: true)[..8]);
        Assert.Equal(MagicOf("uncompressed blob"), DataBlob.Encode(zeros, null, compress: false)[..8]);
        // 4096 zero bytes do shrink, so the compressed magic is kept.
        Assert.Equal(MagicOf("zstd compressed blob"), DataBlob.Encode(zeros, null, compress: true)[..8]);
        Assert.Equal(MagicOf("encrypted blob"), DataBlob.Encode(noise, Crypt, compress: true)[..8]);
        Assert.Equal(MagicOf("zstd compressed encrypted blob"), DataBlob.Encode(zeros, Crypt, compress: true)[..8]);
    }

    [Fact]
    public void Blob_round_trips_plain_compressed_and_encrypted_and_refuses_a_corrupted_crc_or_oversize_data()
    {
        // The text is a 17-character phrase repeated 5000 times, giving 85,000 highly repetitive
        // bytes; the 100,000 random bytes are incompressible.
        var noise = Random(100_000);
        var text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("files.mpxar.didx ", 5000)));
        // The four cases are plain noise, compressed text, compressed and encrypted text, and
        // encrypted uncompressed noise.
        foreach (var (data, crypt, compress) in new[] { (noise, (CryptConfig?)null, false), (text, null, true), (text, Crypt, true), (noise, Crypt, false) })
        {
            var blob = DataBlob.Encode(data, crypt, compress);
            Assert.Equal(data, DataBlob.Decode(blob, data.Length, crypt));
            // A blob is shorter than its input only when compression succeeded; encrypted noise
            // comes out at least as long as the data.
            Assert.Equal(compress, blob.Length < data.Length);

            // Flipping one bit of the last byte must make Decode throw in every case.
            blob[^1] ^= 1;
            Assert.Throws<InvalidDataException>(() => DataBlob.Decode(blob, data.Length, crypt));
        }

        // Decoding an encrypted blob without a key is an InvalidOperationException, not a data
        // error.
        Assert.Throws<InvalidOperationException>(() => DataBlob.Decode(DataBlob.Encode(text, Crypt, true), text.Length));
        // An expected length one byte shorter than the real data is refused, for both compressed
        // and plain blobs.
        Assert.Throws<InvalidDataException>(() => DataBlob.Decode(DataBlob.Encode(text, null, true), text.Length - 1));
        Assert.Throws<InvalidDataException>(() => DataBlob.Decode(DataBlob.Encode(noise, null, false), noise.Length - 1));
    }

    [Fact]
    public void Indexes_parse_with_their_checksums_and_refuse_a_changed_entry()
    {
        // .didx: entries le64(end offset) ‖ digest, checksum = SHA-256 over the entries as stored.
        var entries = new[] { new DynamicIndexEntry(70_000, Random(32, 1)), new DynamicIndexEntry(150_000, Random(32, 2)) };
        // Each entry is 40 bytes: the end offset from BitConverter, which is little-endian on the
        // platforms .NET runs on, followed by the 32-byte digest.
        var body = entries.SelectMany(e => BitConverter.GetBytes(e.EndOffset).Concat(e.Digest)).ToArray();
        // A 4096-byte header comes first. It holds the magic at bytes 0 to 7, the big-endian UUID
        // at 8 to 23, the creation time in Unix seconds at 24, and the checksum at 32.
        var didx = new byte[4096 + body.Length];
        MagicOf("dynamic sized chunk index").CopyTo(didx, 0);
        var uuid = Guid.NewGuid();
        uuid.TryWriteBytes(didx.AsSpan(8, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteInt64LittleEndian(didx.AsSpan(24), 1_700_000_000);
        SHA256.HashData(body).CopyTo(didx, 32);
        body.CopyTo(didx, 4096);

        Assert.Equal(SHA256.HashData(body), DynamicIndex.ComputeChecksum(entries));
        var index = DynamicIndex.Parse(didx);
        Assert.Equal(new[] { 70_000UL, 150_000UL }, index.Entries.Select(e => e.EndOffset));
        Assert.Equal(entries[1].Digest, index.Entries[1].Digest);
        Assert.Equal((uuid, 1_700_000_000L), (index.Uuid, index.Created.ToUnixTimeSeconds()));
        // Byte 4096 + 40 is the first byte of the second entry's end offset; changing it no longer
        // matches the stored checksum.
        didx[4096 + 40] ^= 1;
        Assert.Throws<InvalidDataException>(() => DynamicIndex.Parse(didx));

        // .fidx: checksum = SHA-256 over the digests alone.
        var digests = new[] { Random(32, 3), Random(32, 4) };
        // The index covers 5,000,000 bytes in chunks of the default size.
        var fidx = new FixedIndex(digests, 5_000_000, FixedIndex.DefaultChunkSize, uuid, DateTimeOffset.FromUnixTimeSeconds(1_700_000_000)).ToBytes();
        Assert.Equal(MagicOf("fixed sized chunk index"), fidx[..8]);
        // Unlike .didx, this checksum is over the concatenated digests only, with no offsets.
        Assert.Equal(SHA256.HashData(digests.SelectMany(d => d).ToArray()), fidx[32..64]);
        Assert.Equal(digests[1], FixedIndex.Parse(fidx).Digests[1]);
        // The last byte lies inside the second digest, so the checksum fails.
        fidx[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => FixedIndex.Parse(fidx));
    }

    [Fact]
    public void Chunker_cuts_are_PBS_cuts_stable_within_bounds_and_independent_of_how_the_input_is_split()
    {
        // Feeds the data in pieces whose length depends on the position. Scan returns 0 when the
        // piece holds no cut, and otherwise the cut's offset within the piece. After a cut, only
        // the bytes up to it are consumed and the next piece starts there. For example, with a
        // 1000-byte piece and a Scan result of 300, the cut is recorded at offset + 300 and
        // scanning resumes at that byte.
        static List<long> Cuts(byte[] data, Func<int, int> pieceLength)
        {
            var chunker = new Chunker(64 * 1024);
            var cuts = new List<long>();
            long offset = 0;
            var at = 0;
            while (at < data.Length)
            {
                var piece = data.AsSpan(at, Math.Min(pieceLength(at), data.Length - at));
                var cut = chunker.Scan(piece);
                var taken = cut == 0 ? piece.Length : cut;
                at += taken;
                offset += taken;
                if (cut != 0) cuts.Add(offset);
            }
            return cuts;
        }

        // PBS' own chunker test stream: the little-endian 32-bit counter; PBS cuts it at 405521 with 64 KiB chunks.
        var counter = Enumerable.Range(0, 256 * 1024).SelectMany(i => BitConverter.GetBytes(i)).ToArray();
        // 262,144 counters of 4 bytes each give 1 MiB of input.
        Assert.Contains(405_521L, Cuts(counter, _ => counter.Length));

        var data = Random(3 * 1024 * 1024);
        var whole = Cuts(data, _ => data.Length);
        var pieces = new Random(3);
        // Pieces of random lengths from 1 to 69,999 bytes, and then single bytes, must give
        // exactly the cuts found over the whole buffer.
        Assert.Equal(whole, Cuts(data, _ => pieces.Next(1, 70_000)));
        Assert.Equal(whole, Cuts(data, _ => 1));
        // Every chunk, the first one included (from offset 0), lies between 16 KiB and 256 KiB,
        // that is, a quarter of the 64 KiB average and four times it.
        Assert.All(whole.Zip(whole.Skip(1), (a, b) => b - a).Prepend(whole[0]), size => Assert.InRange(size, 16 * 1024, 256 * 1024));
        // All-zero input never triggers a content cut, so the first cut is forced at the maximum
        // of 262,144 bytes.
        Assert.Equal(256 * 1024, Cuts(new byte[600_000], _ => 600_000)[0]);
    }

    [Fact]
    public void Manifest_signature_matches_PBS_and_is_refused_when_tampered_or_under_another_key()
    {
        // The vector of PBS' own manifest test: key scrypt("test", no salt, n=65536, r=8, p=1).
        var key = new CryptConfig(SCrypt.Generate("test"u8.ToArray(), [], 65536, 8, 1, 32));
        var manifest = new BackupManifest("host", "elsa", 1593179765);
        manifest.Files.Add(new ManifestFile("test1.img.fidx", CryptMode.Encrypt, 200, Enumerable.Repeat((byte)1, 32).ToArray()));
        manifest.Files.Add(new ManifestFile("abc.blob", CryptMode.None, 200, Enumerable.Repeat((byte)2, 32).ToArray()));
        manifest.Sign(key);
        Assert.Equal("d7b446fb7db081662081d4b40fedd858a1d6307a5aff4ecff7d5bf4fd35679e9", manifest.Signature);

        // A third file is added and the manifest is re-signed under the other key, so the
        // signature and fingerprint now belong to Crypt.
        manifest.Files.Add(new ManifestFile("volumes.json.blob", CryptMode.SignOnly, 3, Random(32)));
        manifest.Sign(Crypt);
        var json = Encoding.UTF8.GetString(manifest.ToJson());
        Assert.Contains("\"sign-only\"", json);
        var parsed = BackupManifest.Parse(Encoding.UTF8.GetBytes(json));
        Assert.Equal((Crypt.FingerprintText, CryptMode.SignOnly), (parsed.KeyFingerprint, parsed.Files[2].CryptMode));
        Assert.True(parsed.VerifySignature(Crypt));
        // The same manifest does not verify under the first key.
        Assert.False(parsed.VerifySignature(key));

        // The text replacement relies on the writer's exact spacing; both files of size 200 change
        // to 201.
        var tampered = BackupManifest.Parse(Encoding.UTF8.GetBytes(json.Replace("\"size\": 200", "\"size\": 201")));
        Assert.False(tampered.VerifySignature(Crypt));
        // A manifest that was never signed does not verify.
        Assert.False(new BackupManifest("host", "elsa", 1).VerifySignature(Crypt));
    }
}
