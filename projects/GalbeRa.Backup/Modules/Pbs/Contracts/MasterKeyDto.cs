namespace GalbeRa.Backup.Modules.Pbs.Contracts;

/// <summary>
/// The master public key of the service, as shown to the configurator: every encrypted backup also carries
/// its key wrapped for it.
/// </summary>
public sealed record MasterKeyDto(
    string Fingerprint,
    int KeySize,
    DateTimeOffset SetUtc,
    string SetBy,
    string PublicKeyPem);
