using System.Text.Json;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Application.Ipc;

public sealed record IpcCommandContext(CallerIdentity Caller, AppRole Role, JsonElement? Payload, string? CorrelationId)
{
    /// <summary>Stable local account-session identifier sent by the UI.</summary>
    public string? Session { get; init; }

    /// <exception cref="IpcInvalidRequestException">
    /// The payload is missing or invalid; its content is never echoed back.
    /// </exception>
    public T Read<T>()
    {
        try
        {
            // A missing payload and a JSON null both give invalid-request.
            var value = Payload is { } element
                ? element.Deserialize<T>(IpcConstants.JsonOptions)
                : throw new IpcInvalidRequestException("invalid-request");
            return value ?? throw new IpcInvalidRequestException("invalid-request");
        }
        catch (JsonException)
        {
            // The JsonException message is dropped so that no payload content reaches the reply.
            throw new IpcInvalidRequestException("invalid-request");
        }
    }
}

public sealed class IpcInvalidRequestException(string message) : Exception(message);
