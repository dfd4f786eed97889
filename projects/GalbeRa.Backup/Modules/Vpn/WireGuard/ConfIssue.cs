namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// One problem found while reading a configuration file: a stable code the
/// app renders in its own language (<c>Conf_*</c> for the file's syntax,
/// <c>Tunnel_*</c> for its values), the 1-based line it was found on
/// (<c>0</c> for the file as a whole) and the key concerned, if any.
/// </summary>
/// <remarks>Never carries the value itself, which may be key material.</remarks>
public sealed record ConfIssue(string Code, int LineNumber, string? Key = null);
