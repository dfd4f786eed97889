using System.Buffers;
using System.Buffers.Binary;
using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Modules.Files.Pxar;

/// <summary>
/// Writes a filesystem as a Proxmox pxar v2 archive — or, given a payload archive, in the two-stream split form.
///
/// Children are added in the byte order of their names, one after the other, without knowing in advance how the tree ends.
/// Each directory ends with its goodbye table, the index by hash of its children that lets a reader find a file without reading the whole tree;
/// the offsets it holds are computed by this class when the directory closes.
/// </summary>
public sealed class PxarEncoder
{
    /// <summary>
    /// Each Output holds one buffer of this size, so the split form holds two, and a file's content
    /// is read at most this many bytes at a time.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>The metadata stream; in the monolithic form, the unique archive.</summary>
    private readonly Output _metadata;

    /// <summary>The payload stream; null in the monolithic form.</summary>
    private readonly Output? _payload;

    /// <summary>The payload archive written through its interface, when it is one.</summary>
    private readonly IArchiveWriter? _payloadArchive;

    /// <summary>The open directories, the last one being the current one. The one at the bottom is the root.</summary>
    private readonly Stack<DirectoryState> _directories = [];

    /// <summary>The offset of the last payload reference: the format requires a strictly increasing order.</summary>
    private long _lastPayloadRef = -1;

    /// <summary>Constructs an encoder in the monolithic form: everything in one stream.</summary>
    public PxarEncoder(Func<ReadOnlyMemory<byte>, CancellationToken, Task> sink) => _metadata = new Output(sink);

    /// <summary>Constructs an encoder in the split form: the metadata stream and the payload stream.</summary>
    public PxarEncoder(Func<ReadOnlyMemory<byte>, CancellationToken, Task> metadata, IArchiveWriter payload)
    {
        // Checked first, so a null payload fails as an argument error rather than as a null
        // reference when its WriteAsync is taken below.
        ArgumentNullException.ThrowIfNull(payload);
        _metadata = new Output(metadata);

        _payloadArchive = payload;
        _payload = new Output(payload.WriteAsync);
    }

    /// <summary>The index of the tree at the same time, when set.</summary>
    public FilesCatalog.Writer? Catalog { get; init; }

    /// <summary>The length of the metadata stream: in the monolithic form, that of the whole archive.</summary>
    public long Position => _metadata.Position;

    /// <summary>The length of the payload stream. In the monolithic form, 0 (the data is part of the metadata).</summary>
    public long PayloadPosition => _payload?.Position ?? 0;

    /// <summary>True when the contents go to their own stream.</summary>
    public bool IsSplit => _payload is not null;

    /// <summary>Begins the archive with its root directory. It must receive all the children and be followed by <see cref="FinishAsync"/>.</summary>
    public async Task StartAsync(PxarMetadata root, CancellationToken cancellationToken)
    {
        // Position counts the metadata stream only: any byte already written, or any directory
        // already pushed, means a second start.
        if (Position is not 0 || _directories.Count is not 0)
            throw new InvalidOperationException("The archive is already started.");

        // In the split form, the format version (the first item of the metadata stream) and the opening of the payload (PXAR_PAYLOAD_START_MARKER).
        if (_payload is not null)
        {
            var version = new byte[8];
            // The version is the number 2 in 8 little-endian bytes; with its 16-byte header, the
            // root entry then starts at offset 24 instead of 0.
            BinaryPrimitives.WriteUInt64LittleEndian(version, 2);
            await WriteItemAsync(_metadata, PxarFormat.FormatVersion, version, cancellationToken);
            // The payload opens with a bare header whose content length is 0, so the payload
            // stream is already 16 bytes long before the first file.
            await WriteHeaderAsync(_payload, PxarFormat.PayloadStartMarker, 0, cancellationToken);
        }

        // The root has no file name item; its offset 0 and hash 0 are only read by
        // EndDirectoryAsync, which refuses the root. EntryOffset is where the root's goodbye tail
        // points back.
        _directories.Push(new DirectoryState(fileNameOffset: 0, entryOffset: Position, hash: 0));
        await WriteMetadataAsync(root, cancellationToken);
    }

    /// <summary>
    /// Adds a file, recopying its content as it goes.
    ///
    /// Returns false when the stream ran out before <paramref name="length"/> bytes: the rest of the content is then filled with zeros, so that the archive stays readable.
    /// </summary>
    public async Task<bool> AddFileAsync(string name, PxarMetadata metadata, long length, Stream content, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);

        var (start, hash) = await BeginChildAsync(name, cancellationToken);
        await WriteMetadataAsync(metadata, cancellationToken);

        // In the split form, the content goes to the payload stream and the entry only points to it.
        var output = _payload ?? _metadata;
        // In the split form, this is the offset of the Payload header in the payload stream, which
        // is the value the reference points at.
        var payloadStart = output.Position;

        // The header announces the full length before any byte is read, which is why a short
        // stream must still be padded up to it.
        await WriteHeaderAsync(output, PxarFormat.Payload, length, cancellationToken);

        // Data as long as the stream has some; as soon as it is empty, the padding.
        var remaining = length;
        var complete = true;

        while (remaining > 0)
        {
            var free = await output.FreeAsync(cancellationToken);
            // The minimum is at most one buffer, 1 MiB, so it fits an int; nothing past length is
            // ever read from the stream.
            var want = (int) Math.Min(free.Length, remaining);

            // After the first read that returns 0, the stream is not read again, even if it would
            // return more later.
            var read = complete ? await content.ReadAsync(free[..want], cancellationToken) : 0;

            if (read is 0)
            {
                complete = false;
                // The clear is needed: the buffer still holds bytes from earlier writes.
                free.Span[..want].Clear();
                read = want;
            }

            output.Advance(read);
            remaining -= read;
        }

        // Each file adds at least a 16-byte header to the payload stream, so offsets taken here
        // grow strictly from one file to the next.
        if (_payload is not null)
            await WritePayloadRefAsync(payloadStart, length, cancellationToken);

        // The item spans from the file name item to the end of this entry in the metadata stream;
        // in the split form, that excludes the content.
        Current.Items.Add(new GoodbyeItem(hash, start, Position - start));
        await CatalogAsync(CatalogKind.File, name, length, metadata, cancellationToken);
        return complete;
    }

    /// <summary>
    /// Adds a file whose content is already in the <b>payload</b> stream from the offset <paramref name="payloadOffset"/>, without going through the metadata stream.
    ///
    /// In the split form, such a file is only its entry and a reference. When the content is already in the payload stream — for instance placed there by
    /// <see cref="ReuseAsync"/> —, it suffices to point to it: the bytes are not recopied.
    /// The <paramref name="payloadOffset"/> designates the header of the content, as in the references PXAR_PAYLOAD_REF.
    /// </summary>
    public async Task AddReusedFileAsync(string name, PxarMetadata metadata, long length, long payloadOffset, CancellationToken cancellationToken)
    {
        if (_payload is null)
            throw new InvalidOperationException("Only a split archive references reused content.");

        // Position includes bytes still buffered and bytes counted by Skip. Example: offset 100
        // with length 50 needs a payload stream at least 166 bytes long.
        if (length < 0 || payloadOffset < 0 || payloadOffset + PxarFormat.HeaderSize + length > _payload.Position)
            throw new ArgumentOutOfRangeException(nameof(payloadOffset), "The content is not in the payload stream.");

        var (start, hash) = await BeginChildAsync(name, cancellationToken);
        await WriteMetadataAsync(metadata, cancellationToken);
        // The offset must exceed the last reference written, so pointing back at content placed
        // before an earlier reference throws.
        await WritePayloadRefAsync(payloadOffset, length, cancellationToken);

        Current.Items.Add(new GoodbyeItem(hash, start, Position - start));
        await CatalogAsync(CatalogKind.File, name, length, metadata, cancellationToken);
    }

    /// <summary>
    /// Places chunks already stored by the payload archive at the end of the payload stream, after everything written so far, without recopying their bytes.
    /// The payload archive must be able to reuse chunks, and its position must be the one of the stream.
    /// </summary>
    /// <returns>The offset, in the payload stream, of the content placed.</returns>
    public async Task<long> ReuseAsync(IReadOnlyList<ReusableChunk> chunks, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(chunks);

        if (_payload is null || _payloadArchive is not IReusingArchiveWriter writer)
            throw new InvalidOperationException("The payload archive cannot reuse chunks.");

        // The buffered bytes go out first, so that both positions can be compared.
        await _payload.FlushAsync(cancellationToken);

        // Compared only after the flush: before it, the encoder's position would be ahead by the
        // buffered bytes.
        if (writer.Position != _payload.Position)
            throw new InvalidOperationException("The payload archive is not where the encoder expects it.");

        var start = _payload.Position;
        await writer.ReuseAsync(chunks, cancellationToken);

        // The stream counts the reused bytes as written.
        _payload.Skip(writer.Position - start);
        return start;
    }

    public async Task AddSymlinkAsync(string name, PxarMetadata metadata, string target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        var (start, hash) = await BeginChildAsync(name, cancellationToken);
        // The type bits of the mode are forced to symlink whatever the caller passed, the other
        // bits kept; the catalog below gets the metadata as passed.
        await WriteMetadataAsync(metadata with { Mode = (metadata.Mode & ~PxarFormat.ModeTypeMask) | PxarFormat.ModeSymlink }, cancellationToken);
        await WriteItemAsync(_metadata, PxarFormat.Symlink, NulTerminated(target), cancellationToken);

        Current.Items.Add(new GoodbyeItem(hash, start, Position - start));
        await CatalogAsync(CatalogKind.Link, name, 0, metadata, cancellationToken);
    }

    public async Task BeginDirectoryAsync(string name, PxarMetadata metadata, CancellationToken cancellationToken)
    {
        var (start, hash) = await BeginChildAsync(name, cancellationToken);
        // Taken after the file name item: the goodbye tail of this directory points back here, not
        // at its name.
        var entry = Position;

        await WriteMetadataAsync(metadata, cancellationToken);
        _directories.Push(new DirectoryState(start, entry, hash));

        // The tree index carries everything but the payload: hence the directories too.
        if (Catalog is not null)
            await Catalog.BeginDirectoryAsync(name, metadata.ModifiedUtc, cancellationToken);
    }

    /// <summary>Closes the last open directory, which must not be the root.</summary>
    public async Task EndDirectoryAsync(CancellationToken cancellationToken)
    {
        // The root sits at the bottom of the stack, so fewer than two means only the root is open,
        // or nothing is.
        if (_directories.Count < 2)
            throw new InvalidOperationException("No sub-directory is open.");

        var directory = _directories.Pop();
        await WriteGoodbyeAsync(directory, cancellationToken);

        // The directory, up to its goodbye table, is itself an item of its parent.
        Current.Items.Add(new GoodbyeItem(directory.Hash, directory.FileNameOffset, Position - directory.FileNameOffset));
        Catalog?.EndDirectory();
    }

    /// <summary>Closes the root directory, the archive and, in the split form, the payload.</summary>
    public async Task FinishAsync(CancellationToken cancellationToken)
    {
        if (_directories.Count is not 1)
            throw new InvalidOperationException("Directories are still open.");

        // The root's goodbye goes into the buffer before the flush, so it reaches the sink; the
        // payload tail marker is written only after the metadata is flushed.
        await WriteGoodbyeAsync(_directories.Pop(), cancellationToken);
        await _metadata.FlushAsync(cancellationToken);
        if (Catalog is not null) await Catalog.FlushAsync(cancellationToken);

        // The payload closes on its own marker: the monolithic form has no payload stream.
        if (_payload is not null)
        {
            await WriteHeaderAsync(_payload, PxarFormat.PayloadTailMarker, 0, cancellationToken);
            await _payload.FlushAsync(cancellationToken);
        }
    }

    /// <summary>
    /// A name that can take place in an archive: not void, not <c>.</c> nor <c>..</c>, and without the separator.
    /// The readers do not accept the others.
    /// </summary>
    public static bool IsValidName(string name) =>
        !string.IsNullOrEmpty(name) && name is not "." and not ".." && name.IndexOfAny(['/', '\0']) < 0;

    /// <summary>
    /// Compares two names in the order of the archive: the bytes of their UTF-8, as the <c>memcmp</c> of the readers.
    /// A culture comparison would not do: two readers would not agree on the order of <c>a</c> and of <c>à</c>.
    /// </summary>
    public static int CompareNames(string left, string right) =>
        System.Text.Encoding.UTF8.GetBytes(left).AsSpan().SequenceCompareTo(System.Text.Encoding.UTF8.GetBytes(right));

    private DirectoryState Current => _directories.Count > 0
        ? _directories.Peek()
        : throw new InvalidOperationException("The archive is not started.");

    private static byte[] NulTerminated(string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // The new array is zero-filled, so its extra last byte is the NUL. Example: "ab" gives 3
        // bytes.
        var result = new byte[bytes.Length + 1];
        bytes.CopyTo(result, 0);
        return result;
    }

    private static async Task WriteItemAsync(Output output, ulong type, byte[] content, CancellationToken cancellationToken)
    {
        await WriteHeaderAsync(output, type, content.Length, cancellationToken);
        await output.WriteAsync(content, cancellationToken);
    }

    private static Task WriteHeaderAsync(Output output, ulong type, long contentLength, CancellationToken cancellationToken)
    {
        var header = new byte[PxarFormat.HeaderSize];
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(0, 8), type);
        // The length counts the header itself. Example: the file name "ab" has 3 content bytes and
        // is written with length 19.
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8, 8), (ulong) (contentLength + PxarFormat.HeaderSize));
        return output.WriteAsync(header, cancellationToken);
    }

    /// <summary>The tree index, if set: everything but the payload.</summary>
    private Task CatalogAsync(CatalogKind kind, string name, long size, PxarMetadata metadata, CancellationToken cancellationToken) =>
        Catalog?.AddAsync(kind, name, size, metadata.ModifiedUtc, cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// Writes the reference to a place in the payload stream, in the metadata stream.
    ///
    /// The format requires <b>a strictly increasing order</b> of the references — hence the check, which makes a failure at
    /// backup time rather than a corrupted archive at the restore. The contents added one after the other fulfil it by construction.
    /// </summary>
    private async Task WritePayloadRefAsync(long payloadOffset, long length, CancellationToken cancellationToken)
    {
        // Equal offsets are rejected too, so two entries can never reference the same content.
        if (payloadOffset <= _lastPayloadRef)
            throw new InvalidOperationException("Payload references must be strictly increasing.");

        _lastPayloadRef = payloadOffset;

        var reference = new byte[2 * sizeof(long)];
        BinaryPrimitives.WriteUInt64LittleEndian(reference.AsSpan(0, 8), (ulong) payloadOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(reference.AsSpan(8, 8), (ulong) length);
        await WriteItemAsync(_metadata, PxarFormat.PayloadRef, reference, cancellationToken);
    }

    private async Task<(long Start, ulong Hash)> BeginChildAsync(string name, CancellationToken cancellationToken)
    {
        if (!IsValidName(name))
            throw new ArgumentException($"Invalid name in a pxar archive: '{name}'.", nameof(name));

        var directory = Current;

        // A result of 0 or more rejects a duplicate name as well as one out of order; a first
        // child has no previous name and is always accepted.
        if (directory.LastName is { } previous && CompareNames(previous, name) >= 0)
            throw new InvalidOperationException($"Children must be added in name order ('{previous}' then '{name}').");

        directory.LastName = name;

        var start = Position;
        await WriteItemAsync(_metadata, PxarFormat.FileName, NulTerminated(name), cancellationToken);
        // The hash is taken over the UTF-8 name without the NUL that the item carries.
        return (start, PxarFormat.HashFileName(System.Text.Encoding.UTF8.GetBytes(name)));
    }

    private async Task WriteMetadataAsync(PxarMetadata metadata, CancellationToken cancellationToken)
    {
        var entry = new byte[PxarFormat.EntrySize];
        BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(0, 8), metadata.Mode);

        // The modification date, in seconds and nanoseconds since the Unix epoch.
        var seconds = Math.DivRem(metadata.ModifiedUtc.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks, TimeSpan.TicksPerSecond, out var remainder);
        // DivRem truncates toward zero, so dates before the epoch give a negative remainder.
        // Example: -1.5 s gives -1 and -5,000,000 ticks, corrected to -2 s and 5,000,000 ticks.
        if (remainder < 0) { seconds--; remainder += TimeSpan.TicksPerSecond; }

        BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(24, 8), seconds);
        // A tick is 100 ns, so 5,000,000 ticks become 500,000,000 ns.
        BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(32, 4), (uint) (remainder * 100));

        await WriteItemAsync(_metadata, PxarFormat.Entry, entry, cancellationToken);

        // The attributes follow the entry, in the order the dictionary enumerates them.
        foreach (var (name, value) in metadata.XAttrs)
        {
            // The content is the name, a NUL, then the raw value. Example: name "user.x" with a
            // 2-byte value gives 9 bytes.
            var payload = new byte[System.Text.Encoding.UTF8.GetByteCount(name) + 1 + value.Length];
            var written = 0;

            new ReadOnlySpan<byte>(System.Text.Encoding.UTF8.GetBytes(name)).CopyTo(payload.AsSpan(written));
            written += System.Text.Encoding.UTF8.GetByteCount(name);

            payload[written++] = 0;

            new ReadOnlySpan<byte>(value).CopyTo(payload.AsSpan(written));
            written += value.Length;

            await WriteItemAsync(_metadata, PxarFormat.XAttr, payload, cancellationToken);
        }
    }

    /// <summary>
    /// Writes the goodbye table of a directory: its children sorted by hash as a search tree,
    /// then the closing item that points back to the entry of the directory.
    /// </summary>
    private async Task WriteGoodbyeAsync(DirectoryState directory, CancellationToken cancellationToken)
    {
        var goodbyeStart = Position;
        var count = directory.Items.Count;
        // One slot per child plus the closing one. Example: 2 children give 16 + 3 × 24 = 88
        // bytes.
        var goodbyeLength = PxarFormat.HeaderSize + (count + 1L) * PxarFormat.GoodbyeItemSize;

        // Sorted by hash first, because the tree is laid out from a sorted list.
        var tree = PxarFormat.ToSearchTree(directory.Items.OrderBy(item => item.Hash).ToList());
        var table = new byte[(count + 1) * PxarFormat.GoodbyeItemSize];

        for (var index = 0; index <= count; index++)
        {
            var (hash, offset, size) = index < count
                ? (tree[index].Hash, goodbyeStart - tree[index].Offset, tree[index].Size)
                : (PxarFormat.GoodbyeTailMarker, goodbyeStart - directory.EntryOffset, goodbyeLength);

            var slot = table.AsSpan(index * PxarFormat.GoodbyeItemSize, PxarFormat.GoodbyeItemSize);
            BinaryPrimitives.WriteUInt64LittleEndian(slot[..8], hash);
            BinaryPrimitives.WriteUInt64LittleEndian(slot.Slice(8, 8), (ulong) offset);
            BinaryPrimitives.WriteUInt64LittleEndian(slot.Slice(16, 8), (ulong) size);
        }

        await WriteItemAsync(_metadata, PxarFormat.Goodbye, table, cancellationToken);
    }

    private sealed record GoodbyeItem(ulong Hash, long Offset, long Size);

    /// <summary>Writes in blocks of 1 MiB, whatever the sizes that one sends it.</summary>
    private sealed class Output
    {
        private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> _sink;
        private readonly byte[] _buffer;
        private int _filled;

        public Output(Func<ReadOnlyMemory<byte>, CancellationToken, Task> sink)
        {
            _sink = sink;
            _buffer = new byte[BufferSize];
        }

        public long Position { get; private set; }

        public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            while (data.Length > 0)
            {
                var free = await FreeAsync(cancellationToken);
                var count = Math.Min(data.Length, free.Length);

                data[..count].CopyTo(free);
                Advance(count);

                data = data[count..];
            }
        }

        /// <summary>The next space to fill, always non-empty; to be filled partly or in full, then <see cref="Advance"/>.</summary>
        public async Task<Memory<byte>> FreeAsync(CancellationToken cancellationToken)
        {
            // Only a full buffer is flushed, so the space returned is never empty and partial
            // writes accumulate until FlushAsync.
            if (_filled == _buffer.Length)
                await FlushAsync(cancellationToken);

            return _buffer.AsMemory(_filled);
        }

        public void Advance(int count)
        {
            // The count must not exceed the space FreeAsync returned; nothing here checks it.
            _filled += count;
            Position += count;
        }

        /// <summary>Raises the counter without writing: the bytes have reached the destination by other means.</summary>
        public void Skip(long count) => Position += count;

        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            if (_filled > 0)
            {
                // The sink gets a view of the internal buffer, which is overwritten by the next
                // write after it returns.
                await _sink(_buffer.AsMemory(0, _filled), cancellationToken);
                _filled = 0;
            }
        }
    }

    private sealed class DirectoryState(long fileNameOffset, long entryOffset, ulong hash)
    {
        public long FileNameOffset { get; } = fileNameOffset;

        public long EntryOffset { get; } = entryOffset;

        public ulong Hash { get; } = hash;

        public List<GoodbyeItem> Items { get; } = [];

        /// <summary>
        /// Null until the first child is added, which is why any first name passes the order check.
        /// </summary>
        public string? LastName { get; set; }
    }
}
