/*
 * Read-only pass-through stream that hands every byte from the wrapped stream back unchanged while
 * feeding the same bytes to a tar parsing state machine. Inspect alternates between collecting
 * 512-byte header blocks and skipping each member's payload, which is padded to 512 bytes.
 * OnHeader reads the type and size of each header. For extended-header types it caps the size, and
 * for 'x' it buffers the payload so PaxSize can take a size that overrides the next ordinary
 * header. Undecodable sizes or oversized extensions throw InvalidDataException from the read that
 * delivered them. Parser state carries across reads, so a header or payload may be split over any
 * number of calls.
 */
using System.Globalization;
using System.Text;

namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>
/// Garde de décodage placée autour d'un flux tar lu en restauration : elle décode l'en-tête de
/// chaque membre et son extension PAX, plafonne la taille des extensions et rejette ce qui n'est
/// pas décodable avant que le lecteur de tar ne dimensionne ses tampons d'après ces champs.
/// </summary>
internal sealed class TarHeaderGuard : Stream
{
    /// <summary>
    /// Every read is delegated here, and the guard only observes the bytes it returns.
    /// </summary>
    private readonly Stream _inner;

    /// <summary>Plafond sur le tampon que la garde alloue lui-même, celui d'une extension PAX en entrée.</summary>
    public const int MaxExtendedHeaderBytes = 64 * 1024;

    private const int BlockSize = 512;

    private readonly byte[] _header;
    /// <summary>
    /// Count of header bytes gathered so far, from 0 to 512, because a header may arrive across
    /// several reads.
    /// </summary>
    private int _headerFilled;
    private long _dataLeft;            // octets de la charge (rembourrée à 512) à passer
    /// <summary>
    /// Non-null only while an 'x' payload is being read, and sized to exactly the declared payload
    /// length.
    /// </summary>
    private byte[] _pax;
    private int _paxFilled;
    /// <summary>
    /// Pending size from a PAX record, consumed and cleared by the next non-extended header.
    /// </summary>
    private long? _nextSize;

    public TarHeaderGuard(Stream inner)
    {
        _inner = inner;
        _header = new byte[BlockSize];
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        var n = _inner.Read(buffer);
        // Only the n bytes actually read are inspected, so a zero-length read at end of stream
        // changes no state.
        Inspect(buffer[..n]);
        return n;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var n = await _inner.ReadAsync(buffer, cancellationToken);
        Inspect(buffer.Span[..n]);
        return n;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    private void Inspect(ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            if (_dataLeft > 0)
            {
                var take = (int)Math.Min(_dataLeft, data.Length);
                if (_pax is not null)
                {
                    // Padding after the payload is skipped but not copied. For example, with size
                    // 30, _dataLeft is 512 and only the first 30 bytes land in _pax.
                    var keep = Math.Min(take, _pax.Length - _paxFilled);
                    data[..keep].CopyTo(_pax.AsSpan(_paxFilled));
                    _paxFilled += keep;
                }
                _dataLeft -= take;
                data = data[take..];
                if (_dataLeft == 0 && _pax is not null)
                {
                    // This replaces any pending override, and sets it to null when the extension
                    // has no size record.
                    _nextSize = PaxSize(_pax.AsSpan(0, _paxFilled));
                    _pax = null;
                }
                continue;
            }
            var need = Math.Min(BlockSize - _headerFilled, data.Length);
            data[..need].CopyTo(_header.AsSpan(_headerFilled));
            _headerFilled += need;
            data = data[need..];
            if (_headerFilled == BlockSize)
            {
                _headerFilled = 0;
                OnHeader();
            }
        }
    }

    private void OnHeader()
    {
        // An all-zero block leaves _dataLeft at 0, so the next 512 bytes are again treated as a
        // header.
        if (_header.AsSpan().IndexOfAnyExcept((byte)0) < 0)
            return; // le bloc de fin d'archive
        // ustar layout: the type flag is at offset 156 and the 12-byte size field is at offset
        // 124.
        var type = _header[156];
        var size = ReadSize(_header.AsSpan(124, 12));
        if (type is (byte)'K' or (byte)'L' or (byte)'g' or (byte)'x')
        {
            if (size > MaxExtendedHeaderBytes)
                throw new InvalidDataException("appaware.archive-invalid");
            // Only 'x' payloads are buffered. 'g', 'K', 'L' and empty 'x' payloads are skipped
            // after the cap check.
            _pax = type == (byte)'x' && size > 0 ? new byte[(int)size] : null;
            _paxFilled = 0;
        }
        else if (_nextSize is { } overridden)
        {
            size = overridden;
            _nextSize = null;
        }
        // Rounds up to whole blocks: a size of 1000 gives (1000+511)/512*512 = 1024.
        _dataLeft = (size + BlockSize - 1) / BlockSize * BlockSize;
    }

    private static long ReadSize(ReadOnlySpan<byte> field)
    {
        // Base-256 form is accepted only when the value fits in the last 8 bytes as a non-negative
        // big-endian Int64. Anything else is rejected.
        if ((field[0] & 0x80) != 0)
        {
            var big = (field[0] & 0x7F) == 0 &&
                field[1..4].IndexOfAnyExcept((byte)0) < 0
                    ? System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(field[4..])
                    : -1;
            if (big < 0)
                throw new InvalidDataException("appaware.archive-invalid");
            return big;
        }
        // Octal ASCII padded with NUL or spaces. "0000001750" gives 1000, and an empty field gives
        // 0.
        var text = Encoding.ASCII.GetString(field).Trim('\0', ' ');
        try
        {
            return text.Length == 0
                ? 0
                : Convert.ToInt64(text, 8);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("appaware.archive-invalid", ex);
        }
    }

    /// <summary>
    /// La valeur du dernier enregistrement <c>size</c> d'une extension PAX, ou null s'il n'y en a pas.
    /// </summary>
    private static long? PaxSize(ReadOnlySpan<byte> records)
    {
        long? size = null;
        while (records.Length > 0)
        {
            // Each record is "length key=value\n", where the length counts the whole record. For
            // example, "16 size=1048576\n" is 16 bytes.
            var space = records.IndexOf((byte)' ');
            // Parsing stops quietly at the first malformed record and keeps any size already
            // found.
            if (space <= 0 ||
                !int.TryParse(Encoding.ASCII.GetString(records[..space]), NumberStyles.None, CultureInfo.InvariantCulture, out var length) ||
                length <= space + 1 || length > records.Length || records[length - 1] != (byte)'\n')
                break;
            var keyValue = Encoding.UTF8.GetString(records[(space + 1)..(length - 1)]);
            records = records[length..];
            if (keyValue.StartsWith("size=", StringComparison.Ordinal))
            {
                // A size value that is not a plain decimal number is fatal. A later size record
                // overrides an earlier one.
                if (!long.TryParse(keyValue[5..], NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
                    throw new InvalidDataException("appaware.archive-invalid");
                size = parsed;
            }
        }
        return size;
    }
}
