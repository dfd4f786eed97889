using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// A Curve25519 key of exactly 32 bytes — a WireGuard private or public key.
/// </summary>
/// <remarks>
/// <para>
/// The bytes are held in a private buffer that is zeroed by
/// <see cref="Dispose()"/>, so key material does not outlive that call. Key
/// bytes are never interpolated into a log message or exception text — only
/// the masked form produced by <see cref="ToString()"/>.
/// </para>
/// <para>
/// <see cref="Equals(TunnelKey?)"/> runs in constant time and
/// <see cref="GetHashCode"/> reveals nothing about the key.
/// </para>
/// </remarks>
public sealed class TunnelKey : IEquatable<TunnelKey>, IDisposable
{
    /// <summary>A WireGuard key is 32 bytes.</summary>
    public const int Length = 32;

    /// <summary>Keys always travel as padded base64, which is always 44 characters.</summary>
    public const int Base64Length = 44;

    /// <summary>
    /// The text returned for any key. Key material is never rendered.
    /// </summary>
    private const string MaskedText = "****";

    /// <summary>
    /// The array belongs to this instance alone. FromBytes and Clone both copy, so disposing one
    /// key never zeroes another.
    /// </summary>
    private readonly byte[] _bytes;
    private bool _disposed;

    private TunnelKey(byte[] bytes) => _bytes = bytes;

    /// <summary>Copies <paramref name="bytes"/> into a new key.</summary>
    /// <exception cref="ArgumentException">The key is not exactly <see cref="Length"/> bytes long.</exception>
    public static TunnelKey FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != Length)
        {
            throw new ArgumentException($"A key has exactly {Length} bytes.", nameof(bytes));
        }

        return new TunnelKey(bytes.ToArray());
    }

    /// <summary>
    /// Decodes padded base64. Returns <see langword="false"/> for <see langword="null"/>,
    /// the empty string, a length other than <see cref="Base64Length"/>, or a
    /// value that is not valid base64 for exactly <see cref="Length"/> bytes.
    /// </summary>
    public static bool TryParse(string? base64, [NotNullWhen(true)] out TunnelKey? key)
    {
        key = null;
        if (base64 is null)
        {
            return false;
        }

        // The padded encoding of a key is always Base64Length characters.
        var text = base64.AsSpan().Trim();
        // 32 bytes pad to 4 × 11 = 44 base64 characters, ending in one '='.
        if (text.Length != Base64Length)
        {
            return false;
        }

        // Three bytes more than a key, so a decode of any other length is
        // detected rather than failing for lack of room.
        Span<byte> buffer = stackalloc byte[Length + 3];
        try
        {
            if (!Convert.TryFromBase64Chars(text, buffer, out var written) || written != Length)
            {
                return false;
            }

            // Only the first 32 bytes are copied into the key. The stack buffer is zeroed on every
            // path, whether or not the decode succeeded.
            key = FromBytes(buffer[..Length]);
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>Decodes padded base64 or throws.</summary>
    /// <exception cref="FormatException">The value is not a valid key.</exception>
    public static TunnelKey Parse(string base64)
    {
        if (!TryParse(base64, out var key))
        {
            throw new FormatException($"The value is not a valid key: expected {Base64Length} base64 characters decoding to {Length} bytes.");
        }

        return key;
    }

    /// <summary>Whether the value decodes to exactly one key.</summary>
    public static bool IsValid(string? base64)
    {
        if (!TryParse(base64, out var key))
        {
            return false;
        }

        // The decoded key is only a probe, so it is zeroed at once.
        key.Dispose();
        return true;
    }

    /// <summary>The key as padded base64. The caller is responsible for not logging it.</summary>
    /// <exception cref="ObjectDisposedException">The key has been disposed.</exception>
    public string ToBase64String()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Convert.ToBase64String(_bytes);
    }

    /// <summary>Copies the key into <paramref name="destination"/>.</summary>
    /// <exception cref="ObjectDisposedException">The key has been disposed.</exception>
    /// <exception cref="ArgumentException"><paramref name="destination"/> is shorter than <see cref="Length"/> bytes.</exception>
    public void CopyTo(Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A shorter destination throws ArgumentException. A longer one receives only the first 32
        // bytes.
        _bytes.CopyTo(destination);
    }

    /// <summary>An independent copy of the key.</summary>
    /// <exception cref="ObjectDisposedException">This key has been disposed.</exception>
    public TunnelKey Clone()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return FromBytes(_bytes);
    }

    /// <summary>
    /// Always masks the key, in every context — there is deliberately no
    /// overload that reveals it. <see cref="ToBase64String"/> is the only way
    /// to obtain key material as text.
    /// </summary>
    public override string ToString() => MaskedText;

    /// <summary>Constant-time comparison of the key bytes.</summary>
    /// <exception cref="ObjectDisposedException">Either key has been disposed.</exception>
    public bool Equals(TunnelKey? other)
    {
        // Null is answered before the disposed checks, so comparing a disposed key with null does
        // not throw.
        if (other is null)
        {
            return false;
        }

        ObjectDisposedException.ThrowIf(_disposed, this);
        ObjectDisposedException.ThrowIf(other._disposed, other);
        // Both arrays are always 32 bytes, so the comparison time does not depend on where they
        // differ.
        return CryptographicOperations.FixedTimeEquals(_bytes, other._bytes);
    }

    /// <summary>
    /// Runs the same constant-time comparison as <see cref="Equals(TunnelKey?)"/>.
    /// </summary>
    /// <exception cref="ObjectDisposedException">Either key has been disposed.</exception>
    public override bool Equals(object? obj) => Equals(obj as TunnelKey);

    /// <summary>
    /// A constant, so the hash code reveals nothing about the key.
    /// </summary>
    public override int GetHashCode() => Length;

    /// <summary>Zeroes the key material. Safe to call more than once.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag makes every later read throw instead of returning zeros.
        CryptographicOperations.ZeroMemory(_bytes);
        _disposed = true;
    }
}
