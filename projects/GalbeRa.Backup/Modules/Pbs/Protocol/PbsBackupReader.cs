/*
 * Reads one snapshot through a reader-protocol HTTP/2 session. OpenAsync downloads and checks the
 * manifest before anything else, and every later file download is first looked up in that
 * manifest. Blobs are checked by SHA-256 and size against their manifest entry, then decoded. An
 * archive is checked by its header checksum and turned into lists of chunk end offsets and
 * digests. IndexStream serves those lists, fetching each chunk on demand through ChunkAsync, which
 * verifies its digest and length. The key is applied only to files the manifest marks as
 * encrypted.
 */
using System.Security.Cryptography;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Pbs.Api;
using GalbeRa.Backup.Modules.Pbs.Crypto;
using GalbeRa.Backup.Modules.Pbs.Format;

namespace GalbeRa.Backup.Modules.Pbs.Protocol;

/// <summary>
/// A reader session on one snapshot (reader protocol): the manifest first, then blobs and indexes by
/// <c>download</c> and the chunks an index names by <c>chunk</c>. Every file is checked against the manifest,
/// every chunk against its digest; an archive is read through a seekable stream over its index.
/// </summary>
public sealed class PbsBackupReader : IAsyncDisposable
{
  /// <summary>
  /// Limit on the decoded manifest. Its download allows 64 KiB beyond this for the encoded blob.
  /// </summary>
  private const int MaximumManifestSize = 4 * 1024 * 1024;
  /// <summary>
  /// Limit on a decoded chunk or blob. A chunk download may be 64 bytes larger, which covers the 12
  /// + 16 + 16 = 44-byte encrypted blob header.
  /// </summary>
  private const int MaximumChunkSize = 16 * 1024 * 1024;
  private readonly PbsH2Session _session;
  private readonly CryptConfig? _crypt;
  private readonly BackupManifest _manifest;

  private PbsBackupReader(PbsH2Session session, CryptConfig? crypt, BackupManifest manifest)
  {
    _session = session;
    _crypt = crypt;
    _manifest = manifest;
  }

  /// <param name="outbound">
  /// True when the snapshot is expected to be encrypted with <paramref name="crypt"/>: the manifest must then
  /// name that key and carry its signature.
  /// </param>
  public static async Task<PbsBackupReader> OpenAsync(PbsConnection connection, PbsApiClient api,
    SnapshotReference snapshot, CryptConfig? crypt, bool outbound, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(connection);
    ArgumentNullException.ThrowIfNull(snapshot);
    // An empty namespace is sent as null. backup-time is the snapshot's Unix seconds, which the
    // manifest must repeat.
    var query = PbsApiClient.Query(
      ("store", connection.Datastore),
      ("ns", string.IsNullOrEmpty(connection.Namespace) ? null : connection.Namespace),
      ("backup-type", snapshot.Type),
      ("backup-id", snapshot.Id),
      ("backup-time", snapshot.UnixTime),
      ("debug", false));
    var session = await PbsH2Session.OpenAsync(connection, api, "reader", "proxmox-backup-reader-protocol-v1",
      query, cancellationToken);
    // From here on, a failure disposes the session; only a returned reader keeps it.
    try
    {
      var bytes = await session.DownloadAsync("download", PbsApiClient.Query(("file-name", "index.json.blob")),
                    MaximumManifestSize + 64 * 1024, cancellationToken)
                  ?? throw new FileNotFoundException("The snapshot has no manifest.", "index.json.blob");
      // The manifest is decoded with no key, and DataBlob.Decode throws on an encrypted blob. So
      // only a clear manifest, signed or not, is accepted.
      var manifest = BackupManifest.Parse(DataBlob.Decode(bytes, MaximumManifestSize));
      // Refuses a manifest for another snapshot than the one the session was opened on.
      if (manifest.BackupType != snapshot.Type || manifest.BackupId != snapshot.Id
          || manifest.BackupTime != snapshot.UnixTime)
        throw new InvalidDataException("The manifest names another snapshot.");
      // Checked when the manifest declares a key or the caller expects one. A manifest that drops
      // its fingerprint cannot skip the signature check for an outbound read, and one that names a
      // key cannot be read without that key.
      if (manifest.KeyFingerprint is not null || outbound)
      {
        if (crypt is null || manifest.KeyFingerprint != crypt.FingerprintText)
          throw new CryptographicException("pbs.key.missing-for-snapshot");
        if (!manifest.VerifySignature(crypt))
          throw new CryptographicException("The manifest signature does not match.");
      }

      return new PbsBackupReader(session, crypt, manifest);
    }
    catch
    {
      await session.DisposeAsync();
      throw;
    }
  }

  /// <summary>The snapshot's manifest.</summary>
  public BackupManifest Manifest => _manifest;

  /// <summary>
  /// A name lookup in the manifest only; nothing is downloaded.
  /// </summary>
  public bool Contains(string fileName) => _manifest.Files.Any(file => file.FileName == fileName);

  /// <summary>A blob's content, decoded (and decrypted).</summary>
  public async Task<ReadOnlyMemory<byte>> DownloadBlobAsync(string fileName, CancellationToken cancellationToken)
  {
    var (file, bytes) = await DownloadFileAsync(fileName, ".blob", cancellationToken);
    // The manifest's checksum and size describe the encoded blob as stored, so they are checked
    // before decoding.
    if (!SHA256.HashData(bytes).AsSpan().SequenceEqual(file.Checksum) || (ulong)bytes.Length != file.Size)
      throw new InvalidDataException($"'{fileName}' does not match the manifest.");
    // Decoding also checks the blob CRC and gets a key only for files marked encrypted.
    return DataBlob.Decode(bytes, MaximumChunkSize, CryptFor(file));
  }

  /// <summary>A seekable, read-only stream over an archive (<c>.didx</c> or <c>.fidx</c>).</summary>
  public async Task<Stream> OpenArchiveAsync(string archiveName, CancellationToken cancellationToken)
  {
    // Any name not ending in .fidx is read as dynamic, and DownloadFileAsync then demands the
    // .didx extension.
    var isFixed = archiveName.EndsWith(".fidx", StringComparison.Ordinal);
    var (file, bytes) = await DownloadFileAsync(archiveName, isFixed ? ".fidx" : ".didx", cancellationToken);
    // Bytes 32 to 63 of the index header are compared with the manifest checksum. The length check
    // keeps that slice inside the array.
    if (bytes.Length < 64 || !bytes.AsSpan(32, 32).SequenceEqual(file.Checksum))
      throw new InvalidDataException($"'{archiveName}' does not match the manifest.");
    // ends holds each chunk's exclusive end offset, with the matching digest at the same index, so
    // chunk i spans from ends[i-1] (or 0) up to ends[i].
    var ends = new List<long>();
    var digests = new List<byte[]>();
    if (isFixed)
    {
      var index = FixedIndex.Parse(bytes);
      for (var i = 0; i < index.Digests.Count; i++)
      {
        // Fixed chunks are all ChunkSize long except the last, which is cut to the total size. For
        // example, ChunkSize 4 MiB and Size 10 MiB give ends of 4, 8 and 10 MiB.
        ends.Add((long)Math.Min((ulong)(i + 1) * index.ChunkSize, index.Size));
        digests.Add(index.Digests[i]);
      }
    }
    else
    {
      foreach (var entry in DynamicIndex.Parse(bytes).Entries)
      {
        // Ends must fit a long and rise strictly from zero, so no chunk is empty and the stream's
        // binary search finds a single chunk. For example, ends 100 then 100 are refused.
        if (entry.EndOffset > long.MaxValue || (long)entry.EndOffset <= (ends.Count == 0 ? 0 : ends[^1]))
          throw new InvalidDataException($"'{archiveName}' has offsets out of order.");
        ends.Add((long)entry.EndOffset);
        digests.Add(entry.Digest);
      }
    }
    // The last end is the stream length. An index with no entries must match a manifest size of 0.
    if ((ends.Count == 0 ? 0UL : (ulong)ends[^1]) != file.Size)
      throw new InvalidDataException($"'{archiveName}' size does not match the manifest.");
    return new IndexStream(this, CryptFor(file), ends, digests);
  }

  /// <summary>
  /// Every download, including the chunk reads of open archive streams, goes through the session
  /// disposed here.
  /// </summary>
  public ValueTask DisposeAsync() => _session.DisposeAsync();

  /// <summary>
  /// None and SignOnly files get null. An encrypted file fails here when the reader has no key,
  /// before any chunk is fetched.
  /// </summary>
  private CryptConfig? CryptFor(ManifestFile file) =>
    file.CryptMode != CryptMode.Encrypt ? null
    : _crypt ?? throw new CryptographicException("pbs.key-required");

  private async Task<(ManifestFile File, byte[] Bytes)> DownloadFileAsync(string fileName, string extension,
    CancellationToken cancellationToken)
  {
    // Requiring the extension keeps a blob name from being read as an index, and the reverse.
    if (!fileName.EndsWith(extension, StringComparison.Ordinal))
      throw new ArgumentException($"'{fileName}' is not a {extension} file.", nameof(fileName));
    var file = _manifest.Files.FirstOrDefault(f => f.FileName == fileName)
               ?? throw new FileNotFoundException($"The snapshot has no '{fileName}'.", fileName);
    // Uses the session's default size limit. A client-error answer comes back null and is reported
    // as a missing file.
    var bytes = await _session.DownloadAsync("download", PbsApiClient.Query(("file-name", fileName)), cancellationToken)
                ?? throw new FileNotFoundException($"The server has no '{fileName}'.", fileName);
    return (file, bytes);
  }

  private async Task<byte[]> ChunkAsync(byte[] digest, CryptConfig? crypt, long size, CancellationToken cancellationToken)
  {
    // Chunks are addressed by the lowercase hex of their digest.
    var hex = Convert.ToHexStringLower(digest);
    var blob = await _session.DownloadAsync("chunk", PbsApiClient.Query(("digest", hex)), MaximumChunkSize + 64,
                 cancellationToken)
               ?? throw new InvalidDataException($"The server has no chunk {hex}.");
    var data = DataBlob.Decode(blob, MaximumChunkSize, crypt);
    // With a key, the digest comes from the key's ComputeDigest; otherwise it is plain SHA-256 of
    // the decoded data. The length must also equal the span the index assigns to the chunk.
    var actual = crypt?.ComputeDigest(data) ?? SHA256.HashData(data);
    if (!actual.AsSpan().SequenceEqual(digest) || data.Length != size)
      throw new InvalidDataException($"Chunk {hex} does not match its digest.");
    return data;
  }

  /// <summary>Random access over the chunks of an index; the last chunk read is kept.</summary>
  private sealed class IndexStream(PbsBackupReader reader, CryptConfig? crypt, List<long> ends, List<byte[]> digests)
    : Stream
  {
    private long _position;
    /// <summary>
    /// Index of the chunk held in _chunk, or -1 before the first read; one chunk is held at a time.
    /// </summary>
    private int _cached = -1;
    private byte[] _chunk = [];

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => ends.Count == 0 ? 0 : ends[^1];

    public override long Position
    {
      get => _position;
      // Positions past Length are accepted, and reads there return 0.
      set => _position = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
      if (_position >= Length || buffer.Length == 0) return 0;
      // Because ends are exclusive, an exact hit means the position opens the next chunk. With
      // ends 100 and 250, position 100 gives at 0 and chunk 1, while position 50 gives ~0 and
      // chunk 0.
      var at = ends.BinarySearch(_position);
      var index = at >= 0 ? at + 1 : ~at;
      var start = index == 0 ? 0 : ends[index - 1];
      // Reads within one chunk reuse its bytes, but moving back and forth between chunks downloads
      // them again.
      if (_cached != index)
      {
        _chunk = await reader.ChunkAsync(digests[index], crypt, ends[index] - start, cancellationToken);
        _cached = index;
      }
      var offset = (int)(_position - start);
      // A read never crosses a chunk boundary, so it may return fewer bytes than asked.
      var count = Math.Min(buffer.Length, _chunk.Length - offset);
      _chunk.AsMemory(offset, count).CopyTo(buffer);
      _position += count;
      return count;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
      ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) =>
      ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// A result below zero throws from the Position setter. End counts from Length.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
    {
      SeekOrigin.Begin => offset,
      SeekOrigin.Current => _position + offset,
      _ => Length + offset,
    };

    public override void Flush()
    {
    }

    /// <summary>
    /// The stream is read-only, so changing its length or writing is refused.
    /// </summary>
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
  }
}
