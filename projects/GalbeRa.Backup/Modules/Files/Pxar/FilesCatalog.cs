/*
 * Builds and reads a compact binary listing of directories and files. Writer appends one
 * variable-length record per entry after an eight-byte magic header and hands full buffers to a
 * caller-supplied sink. Index loads a whole catalog back into parallel arrays for name searches.
 * Each record holds a kind byte, the one-based number of its parent directory record (0 for top
 * level), a length-prefixed UTF-8 name, and ZigZag varints for size and Unix-second modification
 * time. Because parents are referenced by earlier record numbers, a directory must be begun before
 * its children are added and ended afterwards, and full paths are rebuilt by following parent
 * links backwards.
 */
using System.Buffers.Binary;
using GalbeRa.Backup.Application.Abstractions;               

namespace GalbeRa.Backup.Modules.Files.Pxar;

public sealed record CatalogItem(string Name, string Path, CatalogKind Kind, long Size, DateTimeOffset ModifiedUtc);

/// <summary>Compact persistent file listing built from the PXAR metadata stream.</summary>
public static class FilesCatalog
{
    /// <summary>
    /// Upper bounds enforced by Index.ReadAsync: a longer stream is rejected outright, and the row
    /// arrays are never sized above MaxItems.
    /// </summary>
    public const long MaxBytes = 192L * 1024 * 1024;
    public const int MaxItems = 4_000_000;

    /// <summary>
    /// Smallest possible encoded record: one kind byte, one byte each for the parent and length
    /// varints, at least one name byte, and one byte each for size and time. It bounds how many
    /// records a stream can hold.
    /// </summary>
    const int MinItemBytes = 6;
    static readonly byte[] Magic = "GSTICAT1"u8.ToArray();

    /// <summary>Streams normalized directory/file metadata records into a file catalog.</summary>
    public sealed class Writer(Func<ReadOnlyMemory<byte>, CancellationToken, Task> sink)
    {
        const int BufferSize = 256 * 1024;

        /// <summary>
        /// Reused for every chunk: the length is reset to zero once the sink completes, so the sink
        /// must not keep the memory it was given after its task finishes.
        /// </summary>
        readonly MemoryStream _buffer = new(BufferSize);
        /// <summary>
        /// One-based record numbers of the directories currently open; the top becomes the parent
        /// of each new record.
        /// </summary>
        readonly Stack<int> _folders = [];
        int _count;
        bool _started;

        public int Count => _count;

        public async Task BeginDirectoryAsync(string name, DateTimeOffset modifiedUtc, CancellationToken cancellationToken)
        {
            await AddAsync(CatalogKind.Directory, name, 0, modifiedUtc, cancellationToken);
            // Pushed after AddAsync, so the directory record itself keeps its outer parent and
            // _count already equals its own one-based number. For example, the third record
            // written pushes 3.
            _folders.Push(_count);
        }

        public void EndDirectory()
        {
            if (_folders.Count == 0) throw new InvalidOperationException("No folder is open in the catalog.");
            _folders.Pop();
        }

        public Task AddAsync(CatalogKind kind, string name, long size, DateTimeOffset modifiedUtc, CancellationToken cancellationToken)
        {
            // The magic header is written lazily, just ahead of the first record.
            if (!_started)
            {
                _buffer.Write(Magic);
                _started = true;
            }

            _count++;
            _buffer.WriteByte((byte)kind);
            WriteVarint(_buffer, (ulong)(_folders.Count == 0 ? 0 : _folders.Peek()));
            var bytes = System.Text.Encoding.UTF8.GetBytes(name);
            WriteVarint(_buffer, (ulong)bytes.Length);
            _buffer.Write(bytes);
            // ZigZag maps small negatives to small unsigned values (-1 becomes 1, 1 becomes 2) so
            // they stay short as varints; the time keeps whole seconds only.
            WriteVarint(_buffer, ZigZag(size));
            WriteVarint(_buffer, ZigZag(modifiedUtc.ToUnixTimeSeconds()));
            // Flushes only once the buffer reaches 256 KiB, so callers still need a final
            // FlushAsync to emit the remaining records.
            return _buffer.Length < BufferSize ? Task.CompletedTask : FlushAsync(cancellationToken);
        }

        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            // Writing the header here as well means a writer with no records still flushes the
            // magic bytes alone, which ReadAsync accepts as a catalog with zero rows.
            if (!_started)
            {
                _buffer.Write(Magic);
                _started = true;
            }

            if (_buffer.Length > 0)
            {
                await sink(_buffer.GetBuffer().AsMemory(0, checked((int)_buffer.Length)), cancellationToken);
                _buffer.SetLength(0);
            }
        }

        static ulong ZigZag(long value) => (ulong)((value << 1) ^ (value >> 63));
    }

    /// <summary>
    /// Base-128 encoding, low seven bits first, with the high bit marking that more bytes follow;
    /// for example, 300 is written as 0xAC 0x02.
    /// </summary>
    static void WriteVarint(Stream output, ulong value)
    {
        while (value >= 0x80)
        {
            output.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }

        output.WriteByte((byte)value);
    }

    /// <summary>
    /// Inverse of ZigZag: 1 becomes -1 and 2 becomes 1.
    /// </summary>
    static long UnZigZag(ulong value) => (long)(value >>> 1) ^ -(long)(value & 1);

    /// <summary>
    /// Reads at most ten bytes; a value cut off by the end of data or still continuing past 64 bits
    /// is rejected.
    /// </summary>
    static ulong ReadVarint(byte[] data, ref int position)
    {
        ulong result = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (position >= data.Length) throw new InvalidDataException("Invalid catalog.");
            byte current = data[position++]; result |= (ulong)(current & 0x7F) << shift;
            if ((current & 0x80) == 0) return result;
        }
        throw new InvalidDataException("Invalid catalog.");
    }

    /// <summary>
    /// In-memory view of a catalog that keeps the raw bytes and describes each row by name offsets
    /// plus parallel arrays. Rows are indexed from zero while parent links are one-based.
    /// </summary>
    public sealed class Index
    {
        const int MaxPathLength = 32767;

        readonly byte[] _names;
        readonly int[] _nameStart;
        readonly int[] _nameLength;
        readonly int[] _parent;
        readonly CatalogKind[] _kind;
        readonly long[] _size;
        readonly long[] _modified;

        Index(byte[] names, int[] nameStart, int[] nameLength, int[] parent, CatalogKind[] kind, long[] size, long[] modified, int count)
        {
            _names = names; _nameStart = nameStart; _nameLength = nameLength; _parent = parent;
            _kind = kind; _size = size; _modified = modified;
            Count = count;
        }

        public int Count { get; }
        /// <summary>
        /// Rough memory estimate that scales with the allocated row capacity rather than Count,
        /// because the arrays are sized before parsing.
        /// </summary>
        public long Footprint => _names.Length + _nameStart.Length * 37L;
        public static async Task<Index> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);
            // The whole stream is read into one array, so its size is checked first; anything
            // shorter than the magic header is rejected.
            if (stream.Length is > MaxBytes or < 8) throw new InvalidDataException("Invalid catalog.");
            byte[] data = new byte[stream.Length]; stream.Position = 0; await stream.ReadExactlyAsync(data, cancellationToken);
            if (!data.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("Invalid catalog.");
            // Upper bound on rows from the minimum record size. For example, a 600,008-byte stream
            // allows 600,000 / 6 + 1 = 100,001 rows, capped at MaxItems.
            int capacity = Math.Min(MaxItems, (data.Length - Magic.Length) / MinItemBytes + 1);
            int[] starts = new int[capacity], lengths = new int[capacity], ancestors = new int[capacity]; var kinds = new CatalogKind[capacity];
            long[] sizes = new long[capacity], modifiedSeconds = new long[capacity]; var depths = new ushort[capacity];
            int count = 0, position = Magic.Length;
            while (position < data.Length)
            {
                if ((count & 0xFFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                if (count >= capacity) throw new InvalidDataException("Catalog too large.");
                byte rawKind = data[position++]; ulong parent = ReadVarint(data, ref position), length = ReadVarint(data, ref position);
                // The parent must be zero or an already-read record, which rules out forward
                // references and cycles. The last test requires at least one byte after the name
                // for the size field.
                if (rawKind > 2 || parent > (ulong)count || length is 0 or > 4096 || position >= data.Length - (long)length)
                    throw new InvalidDataException("Invalid catalog.");
                // depths stores each row's nesting level, so the 512 limit is checked from the
                // parent's entry without walking the chain.
                int depth = parent == 0 ? 1 : depths[(int)parent - 1] + 1;
                if ((parent > 0 && kinds[(int)parent - 1] != CatalogKind.Directory) || depth > 512)
                    throw new InvalidDataException("Invalid catalog.");
                var name = data.AsSpan(position, (int)length);
                // Names must be single path segments, so PathOf can join them with '/' and no
                // segment refers to the current or parent folder.
                if (name.Contains((byte)'/') || name.Contains((byte)0) || name.SequenceEqual("."u8) || name.SequenceEqual(".."u8))
                    throw new InvalidDataException("Invalid catalog.");
                starts[count] = position; lengths[count] = (int)length; position += (int)length;
                ancestors[count] = (int)parent; kinds[count] = (CatalogKind)rawKind;
                sizes[count] = UnZigZag(ReadVarint(data, ref position));
                modifiedSeconds[count] = UnZigZag(ReadVarint(data, ref position)); depths[count] = (ushort)depth; count++;
            }
            return new Index(data, starts, lengths, ancestors, kinds, sizes, modifiedSeconds, count);
        }

        public IEnumerable<CatalogItem> Matches(string query, CancellationToken cancellationToken = default)
        {
            // As an iterator method, this null check and all scanning run only when enumeration
            // starts.
            ArgumentNullException.ThrowIfNull(query);
            // Wildcards switch to file-system expression matching; otherwise the query is a
            // case-insensitive substring test under the current culture.
            bool pattern = query.Contains('*', StringComparison.Ordinal) || query.Contains('?', StringComparison.Ordinal);
            for (int row = 0; row < Count; row++)
            {
                if ((row & 0x3FF) == 0) cancellationToken.ThrowIfCancellationRequested();
                string name = System.Text.Encoding.UTF8.GetString(_names, _nameStart[row], _nameLength[row]);
                // Stored seconds are clamped into DateTimeOffset's range, so an extreme value
                // yields the minimum or maximum date instead of throwing during conversion.
                if (pattern ? System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(query, name) :
                    name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                    yield return new(name, PathOf(row), _kind[row], _size[row], DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(_modified[row],
                        DateTimeOffset.MinValue.ToUnixTimeSeconds(), DateTimeOffset.MaxValue.ToUnixTimeSeconds())));
            }
        }

        /// <summary>
        /// Walks parent links from the row up to the top level, collecting names, then reverses
        /// them. For example, row 1 named b with parent 1, where row 0 is directory a, gives a/b.
        /// Each segment costs its UTF-8 byte length plus one separator against the 32,767 limit.
        /// </summary>
        string PathOf(int row)
        {
            var parts = new List<string>(); long charsLeft = MaxPathLength;
            for (int current = row + 1; current > 0; current = _parent[current - 1])
            {
                int length = _nameLength[current - 1];
                charsLeft -= length + 1;
                if (charsLeft < 0) throw new InvalidDataException("Catalog path too long.");
                parts.Add(System.Text.Encoding.UTF8.GetString(_names, _nameStart[current - 1], length));
            }
            parts.Reverse();
            return string.Join('/', parts);
        }
    }
}
