namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

/// <summary>
/// Failure of the start, of the withdrawal or of the reading of a tunnel, with the code
/// on which the state of the interface is based.
/// </summary>
public sealed class TunnelBackendException : Exception
{
    public TunnelBackendException()
    {
    }

    public TunnelBackendException(string message)
        : base(message)
    {
    }

    public TunnelBackendException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public TunnelBackendException(string message, int nativeErrorCode)
        : base(message)
    {
        NativeErrorCode = nativeErrorCode;
    }

    public int? NativeErrorCode { get; }

    /// <summary>
    /// Stable part of the outcome.
    /// </summary>
    public string? Code { get; init; }

    /// <summary>
    /// Technical detail: type of the cause or names of the missing files.
    /// </summary>
    public string? Detail { get; init; }
}
