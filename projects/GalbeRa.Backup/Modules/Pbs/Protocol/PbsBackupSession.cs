/*
 * Writes one backup snapshot to a server over an HTTP/2 session that is opened with the
 * "proxmox-backup-protocol-v1" protocol. StartAsync opens the session and, unless the mode is
 * full, loads the previous snapshot's manifest, but only when it matches this snapshot's key and
 * identity. Archive writers cut data into chunks and skip uploading any digest already seen. They
 * send index entries to the server in batches and add a manifest entry when closed. FinishAsync
 * must run after every writer is closed, because it signs and uploads the manifest built from
 * those entries and then ends the session.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Pbs.Api;
using GalbeRa.Backup.Modules.Pbs.Crypto;
using GalbeRa.Backup.Modules.Pbs.Format;

namespace GalbeRa.Backup.Modules.Pbs.Protocol;

public sealed class PbsBackupSession : IBackupWriter
{
  /// <summary>
  /// Index entries are sent to the server in groups of at most this many digests per request.
  /// </summary>
  private const int AppendBatch = 25;
  private readonly PbsH2Session _session;
  private readonly CryptConfig? _crypt;
  private readonly BackupManifest _manifest;
  /// <summary>
  /// Null when no usable earlier snapshot was found; known-chunk lookups then start empty and
  /// everything is uploaded.
  /// </summary>
  private readonly BackupManifest? _previousManifest;
  private readonly RateLimiter _rate;
  public BackupCounters Counters { get; } = new();

  private PbsBackupSession(PbsH2Session session, CryptConfig? crypt, SnapshotReference snapshot,
    BackupManifest? previous, long? rateLimit)
  {
    _session = session;
    _crypt = crypt;
    _manifest = new BackupManifest(snapshot.Type, snapshot.Id, snapshot.UnixTime);
    _previousManifest = previous;
    Previous = previous is null ? null : new SnapshotReference(previous.BackupType, previous.BackupId, DateTimeOffset.FromUnixTimeSeconds(previous.BackupTime));
    _rate = new RateLimiter(rateLimit);
  }

  public SnapshotReference? Previous { get; }

  public long BytesSent => Counters.BytesUploaded;

  public static async Task<PbsBackupSession> StartAsync(PbsConnection connection, PbsApiClient api,
    SnapshotReference snapshot, CryptConfig? crypt, JobOptions options, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(connection);
    ArgumentNullException.ThrowIfNull(snapshot);
    ArgumentNullException.ThrowIfNull(options);
    // A null or empty namespace is passed as null.
    var query = PbsApiClient.Query(
      ("store", connection.Datastore),
      ("ns", string.IsNullOrEmpty(connection.Namespace) ? null : connection.Namespace),
      ("backup-type", snapshot.Type),
      ("backup-id", snapshot.Id),
      ("backup-time", snapshot.UnixTime),
      ("debug", false),
      ("benchmark", false));
    var session = await PbsH2Session.OpenAsync(connection, api, "backup", "proxmox-backup-protocol-v1",
      query, cancellationToken);

    BackupManifest? previous = null;
    if (options.Mode != BackupMode.Full)
    {
      // The download is capped 64 KiB above the 4 MiB limit that is applied to the decoded
      // manifest.
      const int maximumIndexSize = 4 * 1024 * 1024 + 64 * 1024;
      var bytes = await session.DownloadAsync("previous", PbsApiClient.Query(("archive-name", "index.json.blob")),
        maximumIndexSize, cancellationToken);
      if (bytes is not null)
      {
        var manifest = BackupManifest.Parse(DataBlob.Decode(bytes, maximumSize: 4 * 1024 * 1024));
        // Without a key, the old manifest must carry no fingerprint. With a key, the fingerprint
        // text must match and the signature must verify. Any other manifest is ignored, so the
        // backup runs without reuse.
        if (crypt is null ? manifest.KeyFingerprint is null : manifest.KeyFingerprint == crypt.FingerprintText
                                                                && manifest.VerifySignature(crypt))
        {
          // The snapshot must be the same type and id and strictly older; an equal or later time
          // is rejected.
          if (manifest.BackupType == snapshot.Type && manifest.BackupId == snapshot.Id
              && manifest.BackupTime < snapshot.UnixTime)
            previous = manifest;
        }
      }
    }

    return new PbsBackupSession(session, crypt, snapshot, previous, options.RateLimitBytesPerSecond);
  }

  public async Task<IArchiveWriter> CreateDynamicArchiveAsync(string archiveName, CancellationToken cancellationToken)
  {
    EnsureName(archiveName, ".didx");
    // The previous index is fetched before the new index is opened, so known digests are ready for
    // the first write.
    var (known, previous) = await KnownDynamicChunksAsync(archiveName, cancellationToken);
    var response = await _session.PostAsync("dynamic_index",
      PbsApiClient.Query(("archive-name", archiveName)), cancellationToken);
    // The server's response value is the writer id that every later chunk and index call for this
    // archive uses.
    return new DynamicArchiveWriter(this, archiveName, response.GetValue<int>(), known, previous);
  }

  public async Task<IArchiveWriter> CreateFixedArchiveAsync(string archiveName, long size,
    CancellationToken cancellationToken)
  {
    EnsureName(archiveName, ".fidx");
    var known = await KnownChunksAsync(archiveName, true, cancellationToken);
    var response = await _session.PostAsync("fixed_index", PbsApiClient.Query(
      ("archive-name", archiveName), ("size", size)), cancellationToken);
    return new FixedArchiveWriter(this, archiveName, response.GetValue<int>(), size, known);
  }

  public async Task UploadBlobAsync(string fileName, ReadOnlyMemory<byte> content,
    CancellationToken cancellationToken)
  {
    EnsureName(fileName, ".blob");
    // The blob is sent first and added to the manifest only after the upload returns, so a failed
    // upload leaves no entry. The recorded checksum is SHA-256 over the encoded bytes.
    var blob = DataBlob.Encode(content.Span, _crypt, true);
    await SendBlobAsync(fileName, blob, cancellationToken);
    _manifest.Files.Add(new ManifestFile(fileName, Mode, (ulong)blob.Length, SHA256.HashData(blob)));
  }

  public async Task UploadMasterKeyEnvelopeAsync(byte[] envelope, CancellationToken cancellationToken)
  {
    // The envelope is stored without the session key and listed as unencrypted in the manifest.
    if (_crypt is null) throw new InvalidOperationException("Only an encrypted backup holds a master key envelope.");
    var blob = DataBlob.Encode(envelope, null, false);
    await SendBlobAsync("rsa-encrypted.key.blob", blob, cancellationToken);
    _manifest.Files.Add(new ManifestFile("rsa-encrypted.key.blob", CryptMode.None, (ulong)blob.Length, SHA256.HashData(blob)));
  }

  public async Task FinishAsync(CancellationToken cancellationToken)
  {
    // Signing has to happen before ToJson so the serialized manifest carries the signature.
    if (_crypt is not null) _manifest.Sign(_crypt);
    var blob = DataBlob.Encode(_manifest.ToJson(), null, true);
    await SendBlobAsync("index.json.blob", blob, cancellationToken);
    // Ends the session after the manifest upload; files added to the manifest after this point are
    // never sent.
    await _session.PostAsync("finish", string.Empty, cancellationToken);
  }

  public ValueTask DisposeAsync() => _session.DisposeAsync();

  private CryptMode Mode => _crypt is null ? CryptMode.None : CryptMode.Encrypt;

  private static void EnsureName(string name, string extension)
  {
    // Rejects a wrong extension, any '/', and the manifest's own name, which FinishAsync writes
    // itself. The message names only the extension even when the other checks failed.
    if (!name.EndsWith(extension, StringComparison.Ordinal) || name.Contains('/', StringComparison.Ordinal)
        || name == "index.json.blob")
      throw new ArgumentException($"Archive name must end with {extension}.", nameof(name));
  }

  private async Task SendBlobAsync(string fileName, byte[] blob, CancellationToken cancellationToken)
  {
    // Throttling is charged on the encoded size, which is also what BytesUploaded counts.
    await _rate.WaitAsync(blob.Length, cancellationToken);
    await _session.UploadAsync("blob", PbsApiClient.Query(
      ("file-name", fileName), ("encoded-size", blob.Length)), blob, cancellationToken);
    Counters.BytesUploaded += blob.Length;
  }

  private async Task<HashSet<string>> KnownChunksAsync(string archiveName, bool isFixed,
    CancellationToken cancellationToken)
  {
    var known = new HashSet<string>(StringComparer.Ordinal);
    if (_previousManifest is null) return known;
    var bytes = await _session.DownloadAsync("previous",
      PbsApiClient.Query(("archive-name", archiveName)), cancellationToken);
    var entry = _previousManifest.Files.FirstOrDefault(file => file.FileName == archiveName);
    // The markers were written with whatever key encrypted the previous archive; they are only usable
    // when that key still protects this one, otherwise re-uploading everything is the safe path.
    if (bytes is null || entry is null || bytes.Length < 64 || !bytes.AsSpan(32, 32).SequenceEqual(entry.Checksum)
        || _crypt is not null && entry.CryptMode != CryptMode.Encrypt)
      return known;
    IEnumerable<byte[]> digests = isFixed
      ? FixedIndex.Parse(bytes).Digests
      : DynamicIndex.Parse(bytes).Entries.Select(entry => entry.Digest);
    // Digests are stored as lowercase hex so they compare ordinally with the strings PutChunkAsync
    // builds.
    known.UnionWith(digests.Select(Convert.ToHexStringLower));
    return known;
  }

  private async Task<(HashSet<string> Known, DynamicIndex? Previous)> KnownDynamicChunksAsync(string archiveName,
    CancellationToken cancellationToken)
  {
    // Applies the same checks as KnownChunksAsync but also returns the parsed index, which the
    // dynamic writer uses to offer reusable byte ranges.
    if (_previousManifest is null) return (new HashSet<string>(StringComparer.Ordinal), null);
    var bytes = await _session.DownloadAsync("previous",
      PbsApiClient.Query(("archive-name", archiveName)), cancellationToken);
    var entry = _previousManifest.Files.FirstOrDefault(file => file.FileName == archiveName);
    if (bytes is null || entry is null || bytes.Length < 64 || !bytes.AsSpan(32, 32).SequenceEqual(entry.Checksum)
        || _crypt is not null && entry.CryptMode != CryptMode.Encrypt)
      return (new HashSet<string>(StringComparer.Ordinal), null);
    var index = DynamicIndex.Parse(bytes);
    return (new HashSet<string>(index.Entries.Select(entry => Convert.ToHexStringLower(entry.Digest)), StringComparer.Ordinal), index);
  }

  /// <summary>
  /// With a key the digest comes from the key's own function; otherwise it is plain SHA-256 of the
  /// raw chunk, so a key change changes every digest.
  /// </summary>
  private byte[] Digest(ReadOnlySpan<byte> chunk) => _crypt?.ComputeDigest(chunk) ?? SHA256.HashData(chunk);

  private async Task<byte[]> PutChunkAsync(string prefix, int wid, byte[] chunk, int length, HashSet<string> known,
    CancellationToken cancellationToken)
  {
    ReadOnlySpan<byte> data = chunk.AsSpan(0, length);
    var digest = Digest(data);
    var hex = Convert.ToHexStringLower(digest);
    // BytesRead counts every chunk, including reused ones, so it reflects the input size.
    Counters.BytesRead += length;
    // Add returns false for a digest already in the set. This covers chunks from the previous
    // index and chunks uploaded earlier in this archive, so repeated data inside one archive is
    // sent only once.
    if (!known.Add(hex))
    {
      Counters.ChunksReused++;
      return digest;
    }

    var blob = DataBlob.Encode(data, _crypt, true);
    await _rate.WaitAsync(blob.Length, cancellationToken);
    await _session.UploadAsync(prefix + "_chunk", PbsApiClient.Query(
      ("wid", wid), ("digest", hex), ("size", length), ("encoded-size", blob.Length)), blob, cancellationToken);
    Counters.ChunksUploaded++;
    Counters.BytesUploaded += blob.Length;
    return digest;
  }

  private async Task AppendAsync(string prefix, int wid, List<(byte[] Digest, ulong EndOffset)> pending,
    CancellationToken cancellationToken)
  {
    // The list is drained in place from the front, so the caller's pending list is empty on
    // return. For example, 60 entries go out as 25, 25, then 10.
    while (pending.Count > 0)
    {
      var slice = pending.GetRange(0, Math.Min(AppendBatch, pending.Count));
      pending.RemoveRange(0, slice.Count);
      // Each entry supplies a digest and the offset the writer stored with it. The writers store
      // the offset from before the chunk's length is added, so each entry carries the chunk's
      // starting position.
      await _session.PutAsync(prefix + "_index", PbsApiClient.Query(
        ("wid", wid),
        ("digest-list", slice.Select(block => Convert.ToHexStringLower(block.Digest)).ToList()),
        ("offset-list", slice.Select(block => block.EndOffset).ToList())), cancellationToken);
    }
  }

  private sealed class DynamicArchiveWriter : IReusingArchiveWriter
  {
    private readonly PbsBackupSession _owner;
    private readonly string _name;
    private readonly int _wid;
    private readonly HashSet<string> _known;
    public IReadOnlyList<ReusableChunk> PreviousChunks { get; }
    private readonly Dictionary<string, long> _previousSizes = new(StringComparer.Ordinal);
    private readonly Chunker _chunker = new(4 * 1024 * 1024);
    /// <summary>
    /// A chunk is accumulated here until the chunker reports a cut; then it is uploaded whole.
    /// </summary>
    private readonly byte[] _buffer = new byte[16 * 1024 * 1024];
    private readonly List<DynamicIndexEntry> _entries = [];
    private readonly List<(byte[] Digest, ulong EndOffset)> _pending = [];
    private int _filled;
    private ulong _offset;
    private bool _closed;

    public DynamicArchiveWriter(PbsBackupSession owner, string name, int wid, HashSet<string> known,
      DynamicIndex? previous)
    {
      _owner = owner;
      _name = name;
      _wid = wid;
      _known = known;
      var chunks = new List<ReusableChunk>();
      ulong start = 0;
      // Turns the previous index's end offsets into ranges. For example, ends 100 and 250 give
      // chunks [0,100) and [100,250).
      foreach (var entry in previous?.Entries ?? Array.Empty<DynamicIndexEntry>())
      {
        // Offsets that do not strictly increase, or that do not fit a long, drop every offered
        // chunk rather than a partial list.
        if (entry.EndOffset <= start || entry.EndOffset > long.MaxValue)
        {
          chunks.Clear();
          _previousSizes.Clear();
          break;
        }
        var size = (long)(entry.EndOffset - start);
        if (!_previousSizes.TryAdd(Convert.ToHexStringLower(entry.Digest), size)
            && _previousSizes[Convert.ToHexStringLower(entry.Digest)] != size)
        {
          // The proxy resolves reused chunks by digest alone. Two different chunk sizes for
          // the same digest would make reuse ambiguous, so chunk-level source reuse is disabled.
          chunks.Clear();
          _previousSizes.Clear();
          break;
        }
        chunks.Add(new ReusableChunk((long)start, (long)entry.EndOffset, entry.Digest));
        start = entry.EndOffset;
      }
      PreviousChunks = chunks;
    }

    /// <summary>
    /// Counts bytes already emitted as chunks plus bytes still buffered.
    /// </summary>
    public long Position => (long)_offset + _filled;

    public async Task ReuseAsync(IReadOnlyList<ReusableChunk> chunks, CancellationToken cancellationToken)
    {
      ArgumentNullException.ThrowIfNull(chunks);
      ObjectDisposedException.ThrowIf(_closed, this);
      // Every chunk is checked before any state changes, so an unknown digest or a size mismatch
      // throws and leaves the writer untouched.
      foreach (var chunk in chunks)
        if (!_previousSizes.TryGetValue(Convert.ToHexStringLower(chunk.Digest), out var size) || size != chunk.Size)
          throw new InvalidOperationException("A chunk to reuse is not in the previous index.");
      // Buffered bytes are emitted as their own chunk so reused ranges begin on a boundary. The
      // chunker is then reset so that cutting after the reuse starts fresh.
      if (_filled > 0) await EmitAsync(cancellationToken);
      _chunker.Reset();
      foreach (var chunk in chunks)
      {
        // Reused chunks are not uploaded; they only advance the offset and add index entries, and
        // they are counted as reused.
        _pending.Add((chunk.Digest, _offset));
        _offset += (ulong)chunk.Size;
        _entries.Add(new DynamicIndexEntry(_offset, chunk.Digest));
        _owner.Counters.ChunksReused++;
        _owner.Counters.BytesReused += chunk.Size;
        if (_pending.Count >= AppendBatch)
          await _owner.AppendAsync("dynamic", _wid, _pending, cancellationToken);
      }
    }

    public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
      ObjectDisposedException.ThrowIf(_closed, this);
      while (data.Length > 0)
      {
        var cut = _chunker.Scan(data.Span);
        // A zero cut means no boundary was found in the rest of the input. All of it is buffered
        // and the loop ends; a later write or close emits it.
        var take = cut == 0 ? data.Length : cut;
        data.Span[..take].CopyTo(_buffer.AsSpan(_filled));
        _filled += take;
        data = data[take..];
        if (cut != 0) await EmitAsync(cancellationToken);
      }
    }

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
      if (_closed) return;
      // The final partial chunk is emitted and then all pending entries are flushed before the
      // checksum and close request, so the server sees the complete index first.
      if (_filled > 0) await EmitAsync(cancellationToken);
      await _owner.AppendAsync("dynamic", _wid, _pending, cancellationToken);
      var checksum = DynamicIndex.ComputeChecksum(_entries);
      await _owner._session.PostAsync("dynamic_close", PbsApiClient.Query(
        ("wid", _wid), ("chunk-count", _entries.Count), ("size", _offset),
        ("csum", Convert.ToHexStringLower(checksum))), cancellationToken);
      _owner._manifest.Files.Add(new ManifestFile(_name, _owner.Mode, _offset, checksum));
      // Set only after the server call and the manifest entry succeed. A second close after that
      // returns immediately, so the archive is not added twice.
      _closed = true;
    }

    /// <summary>
    /// Disposing does nothing; a writer that was never closed adds no manifest entry.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private async Task EmitAsync(CancellationToken cancellationToken)
    {
      var digest = await _owner.PutChunkAsync("dynamic", _wid, _buffer, _filled, _known, cancellationToken);
      _pending.Add((digest, _offset));
      _offset += (ulong)_filled;
      // The local entry stores the end offset, which is what DynamicIndex.ComputeChecksum and the
      // close request count.
      _entries.Add(new DynamicIndexEntry(_offset, digest));
      _filled = 0;
      if (_pending.Count >= AppendBatch) await _owner.AppendAsync("dynamic", _wid, _pending, cancellationToken);
    }
  }

  private sealed class FixedArchiveWriter : IArchiveWriter
  {
    private PbsBackupSession _owner;
    private string _name;
    private int _wid;
    private long _size;
    private HashSet<string> _known;
    private readonly byte[] _buffer = new byte[4 * 1024 * 1024];
    private readonly List<byte[]> _digests = [];
    private readonly List<(byte[] Digest, ulong EndOffset)> _pending = [];
    private int _filled;
    private ulong _offset;
    private bool _closed;

    public FixedArchiveWriter(PbsBackupSession owner, string name, int wid, long size, HashSet<string> known)
    {
      _owner = owner;
      _name = name;
      _wid = wid;
      _size = size;
      _known = known;
    }

    public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
      ObjectDisposedException.ThrowIf(_closed, this);
      // Checks the whole write against the announced size before copying any bytes, so an oversize
      // write changes nothing.
      if ((long)_offset + _filled + data.Length > _size)
        throw new InvalidOperationException("More data than the announced image size.");
      while (data.Length > 0)
      {
        var take = Math.Min(data.Length, _buffer.Length - _filled);
        data.Span[..take].CopyTo(_buffer.AsSpan(_filled));
        _filled += take;
        data = data[take..];
        // Chunks are fixed at the buffer size, and only the last one may be shorter. For example,
        // a 10 MiB image yields chunks of 4, 4 and 2 MiB.
        if (_filled == _buffer.Length) await EmitAsync(cancellationToken);
      }
    }

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
      if (_closed) return;
      if (_filled > 0) await EmitAsync(cancellationToken);
      // Closing before exactly the announced number of bytes has been written throws before any
      // index or close request is sent.
      if (_offset != (ulong)_size) throw new InvalidOperationException($"Image closed after {_offset} of {_size} bytes.");
      await _owner.AppendAsync("fixed", _wid, _pending, cancellationToken);
      var checksum = FixedIndex.ComputeChecksum(_digests);
      await _owner._session.PostAsync("fixed_close", PbsApiClient.Query(
        ("wid", _wid), ("chunk-count", _digests.Count), ("size", _size),
        ("csum", Convert.ToHexStringLower(checksum))), cancellationToken);
      _owner._manifest.Files.Add(new ManifestFile(_name, _owner.Mode, (ulong)_size, checksum));
      _closed = true;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private async Task EmitAsync(CancellationToken cancellationToken)
    {
      var digest = await _owner.PutChunkAsync("fixed", _wid, _buffer, _filled, _known, cancellationToken);
      _pending.Add((digest, _offset));
      _digests.Add(digest);
      _offset += (ulong)_filled;
      _filled = 0;
      if (_pending.Count >= AppendBatch) await _owner.AppendAsync("fixed", _wid, _pending, cancellationToken);
    }
  }

  private sealed class RateLimiter(long? bytesPerSecond)
  {
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _sent;

    public async Task WaitAsync(int bytes, CancellationToken cancellationToken)
    {
      // A null, zero or negative rate disables throttling and leaves the byte total unchanged.
      if (bytesPerSecond is null or <= 0) return;
      _sent += bytes;
      // Waits until the total sent so far fits the rate since the limiter was created. For
      // example, at 1,000,000 bytes per second, 3,000,000 bytes after 2 seconds gives a 1-second
      // delay.
      var due = TimeSpan.FromSeconds(_sent / (double)bytesPerSecond.Value) - _clock.Elapsed;
      if (due > TimeSpan.Zero) await Task.Delay(due, cancellationToken);
    }
  }
}
