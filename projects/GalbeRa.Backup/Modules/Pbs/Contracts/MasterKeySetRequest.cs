namespace GalbeRa.Backup.Modules.Pbs.Contracts;

/// <summary>Sets the master key from its public key, in PEM.</summary>
public sealed record MasterKeySetRequest(string PublicKeyPem);
