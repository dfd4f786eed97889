/*
 * Builds small pxar archives in memory with the nested Archive class and reads them back through
 * PxarReader. An archive takes one of two forms: the monolithic form keeps file content in the
 * metadata stream, and the split form writes content to a separate payload stream and leaves a
 * reference in the metadata. The tests check listing, path lookup through each directory's goodbye
 * table, and seeking inside file streams. They also check that truncated metadata, a missing
 * payload stream, and a payload header that disagrees with its reference raise
 * InvalidDataException. Archive writes children in the order they are added, so callers add them
 * in name order and end with Finish, which closes the root.
 */
using System.Buffers.Binary;
using System.Text;
using GalbeRa.Backup.Modules.Files.Pxar;

namespace GalbeRa.Backup.Tests.Files;

public sealed class PxarReaderTests
{
    /// <summary>
    /// Every entry gets this one timestamp; its 535 ms part checks that the nanosecond field
    /// written by Entry comes back in ModifiedUtc.
    /// </summary>
    static readonly DateTimeOffset Modified = new(2026, 3, 14, 15, 9, 26, 535, TimeSpan.Zero);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Reads_back_a_split_or_monolithic_archive(bool split)
    {
        // 200,000 bytes of a wrapping byte pattern, so the seek to 150,000 lands deep inside the
        // content and the byte found there is easy to predict.
        var content = Enumerable.Range(0, 200_000).Select(i => (byte) (i * 7)).ToArray();
        // Adds a.txt to the root, then opens docs and adds b.bin inside it; End closes docs and
        // Finish closes the root.
        var (metadata, payload) = new Archive(split)
            .File("a.txt", "hello"u8.ToArray())
            .Directory("docs").File("b.bin", content).End()
            .Finish();

        var reader = new PxarReader(metadata, payload);
        var root = await reader.RootAsync(default);
        Assert.True(root.IsDirectory);
        Assert.Equal(["a.txt", "docs"], (await reader.ListAsync(root, default)).Select(e => e.Name));
        // Paths from a nested listing are relative to the root and carry no leading slash.
        Assert.Equal(["docs/b.bin"], (await reader.ListAsync((await reader.FindAsync("docs", default))!, default)).Select(e => e.Path));

        // Starts with a slash, while the lookups above do not; both forms must find the entry.
        var file = await reader.FindAsync("/docs/b.bin", default);
        Assert.NotNull(file);
        Assert.True(file.IsFile);
        Assert.Equal((content.Length, Modified, 0x81A4ul), (file.Size, file.ModifiedUtc, file.Mode));
        // In the split form, the reference designates the header of the content in the payload archive, as the reuse of unchanged files expects.
        Assert.Equal(split ? file.PayloadOffset - PxarFormat.HeaderSize : -1, file.PayloadRef);

        // The stream is read to its end and then repositioned, so it must support seeking
        // backwards.
        await using var stream = reader.OpenFile(file);
        var read = new byte[content.Length];
        await stream.ReadExactlyAsync(read);
        Assert.Equal(content, read);
        stream.Position = 150_000;
        Assert.Equal(content[150_000], (byte) stream.ReadByte());
        Assert.Equal("hello", await new StreamReader(reader.OpenFile((await reader.FindAsync("a.txt", default))!)).ReadToEndAsync());
    }

    [Fact]
    public async Task Finds_each_child_of_a_large_directory_through_its_goodbye_table()
    {
        // The names run from f000 to f299; zero padding makes the order they are added in the same
        // as name order.
        var names = Enumerable.Range(0, 300).Select(i => $"f{i:D3}").ToArray();
        var archive = new Archive(split: true);
        foreach (var name in names)
            archive.File(name, [1]);
        var (metadata, payload) = archive.Finish();
        var reader = new PxarReader(metadata, payload);

        foreach (var name in names)
            Assert.Equal(name, (await reader.FindAsync(name, default))?.Path);

        // f300 was never added, and f001 is a file, so a path descending below it finds nothing.
        Assert.Null(await reader.FindAsync("f300", default));
        Assert.Null(await reader.FindAsync("f001/below", default));
    }

    [Fact]
    public async Task Refuses_a_malformed_archive()
    {
        // All three cases below use this one three-byte file in split form.
        var (metadata, payload) = new Archive(split: true).File("a", [1, 2, 3]).Finish();

        // Cut short: the goodbye tail of the root is no longer at the end.
        await Assert.ThrowsAsync<InvalidDataException>(() => new PxarReader(new MemoryStream(metadata.ToArray()[..^1]), payload).RootAsync(default));

        // A split archive read without its payload archive.
        await Assert.ThrowsAsync<InvalidDataException>(() => new PxarReader(metadata, null).RootAsync(default));

        // A reference whose payload header is not the one of its content.
        var bytes = payload!.ToArray();
        // The payload starts with the start marker item, whose content is empty, so a's content
        // item begins at HeaderSize. Byte 8 of its header is the low byte of the little-endian
        // length, so incrementing it makes the header disagree with the size held in the
        // reference.
        bytes[PxarFormat.HeaderSize + 8]++;
        var reader = new PxarReader(metadata, new MemoryStream(bytes));
        var file = await reader.FindAsync("a", default);
        // FindAsync still succeeds here; the mismatch only has to surface somewhere in opening and
        // reading the content.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await reader.OpenFile(file!).ReadExactlyAsync(new byte[3]));
    }

    /// <summary>Assembles an archive item by item as the pxar format lays it out: children in name order, each directory closed by its goodbye table.</summary>
    sealed class Archive
    {
        readonly MemoryStream _metadata = new();
        readonly MemoryStream? _payload;
        /// <summary>
        /// One frame per open directory: the offset of its filename item, the offset of its entry
        /// item, its name hash, and the goodbye items (hash, start, size) of the children finished
        /// so far.
        /// </summary>
        readonly Stack<(long Start, long Entry, ulong Hash, List<(ulong Hash, long Start, long Size)> Items)> _open = new();

        public Archive(bool split)
        {
            if (split)
            {
                // Only the split form starts its metadata with a format version item and its
                // payload with a start marker; the reader refuses such metadata when no payload
                // stream is given.
                Item(_metadata, PxarFormat.FormatVersion, BitConverter.GetBytes(2UL));
                _payload = new MemoryStream();
                Item(_payload, PxarFormat.PayloadStartMarker, []);
            }
            // The root has no filename item, so its frame holds start 0 and hash 0; its entry
            // offset follows the version item when one was written.
            _open.Push((0, _metadata.Position, 0, []));
            Entry(0x41ED);
        }

        public Archive Directory(string name)
        {
            var (start, hash) = Name(name);
            // The frame is pushed before the entry is written, so its start is the filename item
            // and its entry offset is the position just past it.
            _open.Push((start, _metadata.Position, hash, []));
            Entry(0x41ED);
            return this;
        }

        public Archive File(string name, byte[] content)
        {
            var (start, hash) = Name(name);
            Entry(0x81A4);
            if (_payload is null)
                Item(_metadata, PxarFormat.Payload, content);
            else
            {
                // The reference holds the payload offset of the content item's header, then the
                // content length. For the first split file the offset is HeaderSize, just past the
                // start marker, which is the PayloadRef the round-trip test expects.
                var reference = new byte[16];
                BinaryPrimitives.WriteInt64LittleEndian(reference, _payload.Position);
                BinaryPrimitives.WriteInt64LittleEndian(reference.AsSpan(8), content.Length);
                Item(_payload, PxarFormat.Payload, content);
                Item(_metadata, PxarFormat.PayloadRef, reference);
            }
            // The goodbye item for this child spans from its filename item to the end of its
            // content or reference item.
            _open.Peek().Items.Add((hash, start, _metadata.Position - start));
            return this;
        }

        public Archive End()
        {
            var directory = _open.Pop();
            var goodbye = _metadata.Position;
            // The table has one 24-byte record per child, in the order ToSearchTree returns from
            // the hash-sorted items, plus a final tail record. Each record holds a hash, the
            // distance from the goodbye item's start back to a position, and a size. For a single
            // child the table is 48 bytes, and the tail's size field is 16 + 48 = 64.
            var tree = PxarFormat.ToSearchTree(directory.Items.OrderBy(i => i.Hash).ToList());
            var table = new byte[(tree.Length + 1) * 24];
            for (var i = 0; i <= tree.Length; i++)
            {
                var (hash, offset, size) = i < tree.Length
                    ? (tree[i].Hash, goodbye - tree[i].Start, tree[i].Size)
                    : (PxarFormat.GoodbyeTailMarker, goodbye - directory.Entry, 16L + table.Length);
                BinaryPrimitives.WriteUInt64LittleEndian(table.AsSpan(i * 24), hash);
                BinaryPrimitives.WriteInt64LittleEndian(table.AsSpan(i * 24 + 8), offset);
                BinaryPrimitives.WriteInt64LittleEndian(table.AsSpan(i * 24 + 16), size);
            }
            Item(_metadata, PxarFormat.Goodbye, table);
            // Closing the root leaves the stack empty, so only nested directories register
            // themselves in their parent, spanning from their filename item to the end of their
            // goodbye item.
            if (_open.Count > 0)
                _open.Peek().Items.Add((directory.Hash, directory.Start, _metadata.Position - directory.Start));
            return this;
        }

        public (MemoryStream Metadata, MemoryStream? Payload) Finish()
        {
            // Closes only the root, so every Directory call must already be matched by an End.
            End();
            if (_payload is not null)
                Item(_payload, PxarFormat.PayloadTailMarker, []);
            return (_metadata, _payload);
        }

        (long Start, ulong Hash) Name(string name)
        {
            var start = _metadata.Position;
            var bytes = Encoding.UTF8.GetBytes(name);
            // The name is stored with a trailing zero byte, but the hash covers only the name
            // bytes.
            Item(_metadata, PxarFormat.FileName, [.. bytes, 0]);
            return (start, PxarFormat.HashFileName(bytes));
        }

        void Entry(ulong mode)
        {
            var entry = new byte[PxarFormat.EntrySize];
            BinaryPrimitives.WriteUInt64LittleEndian(entry, mode);
            // The entry keeps the mode at offset 0, whole seconds at offset 24 and nanoseconds at
            // offset 32; all other bytes stay zero.
            BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(24), Modified.ToUnixTimeSeconds());
            BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(32), (uint) Modified.Millisecond * 1_000_000);
            Item(_metadata, PxarFormat.Entry, entry);
        }

        static void Item(Stream output, ulong type, byte[] content)
        {
            var header = new byte[PxarFormat.HeaderSize];
            BinaryPrimitives.WriteUInt64LittleEndian(header, type);
            // The length field counts the header as well as the content.
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(8), PxarFormat.HeaderSize + content.Length);
            output.Write(header);
            output.Write(content);
        }
    }
}
