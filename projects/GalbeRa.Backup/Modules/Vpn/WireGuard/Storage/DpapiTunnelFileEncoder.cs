/*
 * Encrypts a tunnel's UTF-8 configuration with the Data Protection API through the Crypt32 interop
 * and decrypts it again, rejecting a file whose stored description differs from the requested
 * name. Encode drops a leading UTF-8 byte order mark and refuses empty content, and Decode refuses
 * an empty file and reports any decryption failure as InvalidDataException. Both pin the input for
 * the native call and copy the unmanaged output into a managed array. They then free that buffer
 * with LocalFree in a finally block, and Decode first wipes the plaintext.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Native;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Storage;

/// <summary>
/// Protects tunnel files with the Data Protection API. The tunnel name is stored as the
/// description and checked on decoding, so a file placed under another tunnel's name is refused.
/// </summary>
public sealed class DpapiTunnelFileEncoder : ITunnelFileEncoder
{
    /// <summary>
    /// The UTF-8 byte order mark, tested only at the very start of the configuration.
    /// </summary>
    private static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };

    public string FileExtension => ".conf.dpapi";

    public unsafe byte[] Encode(string tunnelName, ReadOnlySpan<byte> configurationUtf8)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tunnelName);
        // For input EF BB BF followed by "[Interface]", encryption starts at the '['; input that
        // is only the three mark bytes becomes empty and is rejected below.
        var configuration = configurationUtf8.StartsWith(Utf8Bom)
            ? configurationUtf8[Utf8Bom.Length..]
            : configurationUtf8;
        if (configuration.IsEmpty)
        {
            throw new ArgumentException("The configuration must not be empty.", nameof(configurationUtf8));
        }

        // Pinning keeps the address fixed while native code reads it; the emptiness check above
        // guarantees a real first byte to pin.
        fixed (byte* dataIn = &configuration.GetPinnableReference())
        {
            var input = new Crypt32.DataBlob { Size = (uint)configuration.Length, Data = dataIn };
            var output = default(Crypt32.DataBlob);
            // The tunnel name goes in as the description, which Decode reads back and compares.
            if (!Crypt32.CryptProtectData(&input, tunnelName, null, 0, 0,
                Crypt32.CryptProtectLocalMachine, &output))
            {
                throw new CryptographicException(Marshal.GetLastPInvokeError());
            }

            try
            {
                // The checked cast throws OverflowException instead of wrapping a size above
                // int.MaxValue into a negative length.
                return new ReadOnlySpan<byte>(output.Data, checked((int)output.Size)).ToArray();
            }
            finally
            {
                // The encrypted buffer is allocated by CryptProtectData and is freed here even if
                // the copy throws; it holds ciphertext, so it is not wiped.
                Kernel32.LocalFree((nint)output.Data);
            }
        }
    }

    public unsafe byte[] Decode(string tunnelName, ReadOnlySpan<byte> fileContent)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tunnelName);
        // An empty file is refused before pinning, so the native call never receives a zero-length
        // blob.
        if (fileContent.IsEmpty)
        {
            throw new InvalidDataException("The tunnel file is empty.");
        }

        fixed (byte* dataIn = &fileContent.GetPinnableReference())
        {
            var input = new Crypt32.DataBlob { Size = (uint)fileContent.Length, Data = dataIn };
            var output = default(Crypt32.DataBlob);
            // CryptUnprotectData allocates this string; it stays null until the call succeeds and
            // is freed in the finally block.
            char* description = null;
            if (!Crypt32.CryptUnprotectData(&input, &description, null, 0, 0,
                Crypt32.CryptProtectLocalMachine, &output))
            {
                // Any failure is reported this way, including a corrupted blob or one the current
                // context cannot decrypt; the Win32 error is kept as the inner exception.
                throw new InvalidDataException("The tunnel file cannot be decrypted by this account.",
                    new CryptographicException(Marshal.GetLastPInvokeError()));
            }

            try
            {
                // A missing description becomes null, which never equals the non-blank tunnelName.
                // The comparison is ordinal, so "Office" and "office" do not match.
                if (!string.Equals(
                    description == null ? null : new string(description), tunnelName, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The tunnel file belongs to another tunnel.");
                }

                // The caller owns this copy of the plaintext; the unmanaged original is wiped
                // below.
                return new ReadOnlySpan<byte>(output.Data, checked((int)output.Size)).ToArray();
            }
            finally
            {
                // This runs on the mismatch throw too, so decrypted bytes are zeroed and freed
                // whether or not they are returned.
                if (output.Data != null)
                {
                    CryptographicOperations.ZeroMemory(
                        new Span<byte>(output.Data, checked((int)output.Size)));
                    Kernel32.LocalFree((nint)output.Data);
                }
                if (description != null)
                {
                    Kernel32.LocalFree((nint)description);
                }
            }
        }
    }
}
