using System;

namespace GalbeRa.Backup.Modules.PbsGateway;

/// <summary>
/// Exception: the failure is <em>named</em> so that the caller can abort or
/// decide. It also carries the HTTP status, the server message and, for a
/// block, the end of the block.
/// </summary>
public sealed class GatewayException : Exception
{
    /// <summary>
    /// The base message is the server message when present, else built from the failure and status,
    /// e.g. AuthenticationRejected with 401 gives "Gateway API: AuthenticationRejected (HTTP 401)."
    /// </summary>
    public GatewayException(
        GatewayFailure failure,
        int? status,
        string? serverMessage,
        DateTimeOffset? blockedUntil = null,
        Exception? innerException = null)
        : base(serverMessage ?? Describe(failure, status), innerException)
    {
        Failure = failure;
        Status = status;
        ServerMessage = serverMessage;
        BlockedUntil = blockedUntil;
    }

    public GatewayFailure Failure { get; }

    public int? Status { get; }

    /// <summary>
    /// The server message is <em>carried</em>, not written to the logger
    /// here. When it is present, it is also the exception message.
    /// </summary>
    public string? ServerMessage { get; }

    /// <summary>
    /// Null unless passed; the guard sets it for Blocked only.
    /// </summary>
    public DateTimeOffset? BlockedUntil { get; }

    static string Describe(GatewayFailure failure, int? status)
        => status is int value ? $"Gateway API: {failure} (HTTP {value})." : $"Gateway API: {failure}.";
}
