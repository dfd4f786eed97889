namespace GalbeRa.Deploy.Desktop;

/// <summary>
/// The lease is IDisposable, so whoever calls Open disposes it once PrivateKeyFile is no longer
/// needed.
/// </summary>
public interface ISshKeyLease : IDisposable
{
    string PrivateKeyFile { get; }
}

/// <summary>
/// Toutes les clés privées vivent derrière ce couvercle, quelle que soit leur forme.
/// </summary>
public interface ISshKeySecret
{
    ISshKeyLease Open(string id);
}

/// <summary>Les clés SSH du poste : leur liste, leur création, leur import, leur export.</summary>
public interface ISshKeys
{
    IReadOnlyList<SshKeyInfo> List();

    string PublicKey(string id);

    Task<SshKeyInfo> CreateAsync(SshKeyRequest request, CancellationToken cancellation = default);

    Task<SshKeyInfo> ImportAsync(
        string id, string privateKeyFile, bool removeOriginal, CancellationToken cancellation = default);

    void ExportPublicKey(string id, string destination);

    void Remove(string id);
}

/// <summary>
/// SecurityKey appears both as a kind and as a storage, so code testing one enum does not cover the
/// other.
/// </summary>
public enum SshKeyKind { Ed25519, Rsa, SecurityKey }

public enum SshKeyStorage { Local, SecurityKey }
