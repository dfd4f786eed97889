using System.Security.Cryptography;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Native;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// A private key and its public counterpart. Disposing the pair zeroes both.
/// </summary>
public sealed class TunnelKeyPair : IDisposable
{
    public TunnelKeyPair(TunnelKey privateKey, TunnelKey publicKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentNullException.ThrowIfNull(publicKey);
        // The pair stores these instances without copying them, so it takes ownership of both
        // keys.
        PrivateKey = privateKey;
        PublicKey = publicKey;
    }

    /// <summary>The private key.</summary>
    public TunnelKey PrivateKey { get; }

    /// <summary>The public key.</summary>
    public TunnelKey PublicKey { get; }

    /// <summary>Always masks both keys.</summary>
    public override string ToString() => "TunnelKeyPair { PrivateKey = ****, PublicKey = **** }";

    /// <summary>Zeroes both keys.</summary>
    public void Dispose()
    {
        // Any caller still holding either key sees it zeroed after this.
        PrivateKey.Dispose();
        PublicKey.Dispose();
    }
}

/// <summary>
/// A WireGuard key generator that never starts a process: both keys come
/// from the native tunnel library.
/// Provided for injection, so the generation logic has a seam to swap.
/// </summary>
public sealed class TunnelKeyPairGenerator : IKeyPairGenerator
{
    /// <summary>
    /// Generates a pair in the native library, copying each raw key straight
    /// into its <see cref="TunnelKey"/> and zeroing the stack buffers.
    /// </summary>
    public unsafe TunnelKeyPair Generate()
    {
        byte* publicPointer = stackalloc byte[TunnelKey.Length];
        byte* privatePointer = stackalloc byte[TunnelKey.Length];
        var publicBytes = new Span<byte>(publicPointer, TunnelKey.Length);
        var privateBytes = new Span<byte>(privatePointer, TunnelKey.Length);
        try
        {
            TunnelDll.GenerateKeypair(publicPointer, privatePointer);

            // FromBytes copies to the heap, so the finally block can clear the stack buffers
            // without affecting the returned keys.
            return new TunnelKeyPair(TunnelKey.FromBytes(privateBytes), TunnelKey.FromBytes(publicBytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateBytes);
            CryptographicOperations.ZeroMemory(publicBytes);
        }
    }

    /// <summary>Derives the public counterpart of <paramref name="privateKey"/> in the native library.</summary>
    /// <exception cref="CryptographicException">The library could not derive the key.</exception>
    public unsafe TunnelKey DerivePublicKey(TunnelKey privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        byte* privatePointer = stackalloc byte[TunnelKey.Length];
        byte* publicPointer = stackalloc byte[TunnelKey.Length];
        var privateBytes = new Span<byte>(privatePointer, TunnelKey.Length);
        var publicBytes = new Span<byte>(publicPointer, TunnelKey.Length);
        try
        {
            // A disposed private key throws here, before the native call.
            privateKey.CopyTo(privateBytes);
            if (!TunnelDll.DerivePublicKey(privatePointer, publicPointer))
            {
                // The stack buffers are still zeroed on this throw by the finally block.
                throw new CryptographicException("The public key could not be derived.");
            }

            return TunnelKey.FromBytes(publicBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateBytes);
            CryptographicOperations.ZeroMemory(publicBytes);
        }
    }
}
