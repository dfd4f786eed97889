namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>Creates WireGuard key pairs and derives a public key from its private key.</summary>
public interface IKeyPairGenerator
{
    /// <summary>A new random pair; the caller disposes it.</summary>
    TunnelKeyPair Generate();

    /// <summary>The public key of <paramref name="privateKey"/>.</summary>
    TunnelKey DerivePublicKey(TunnelKey privateKey);
}
