using System.IO;
using System.Text.Json;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.Services;

/// <summary>L'état de la connexion au service, et son état (<c>core.status</c>) quand il répond.</summary>
public sealed record ServiceStatusResult(ServiceConnectionState State, ServiceStatusDto? Status, string? Message);

/// <summary>Lit <c>core.status</c> sur le canal du client : absent → Unavailable, refusé → Denied, sinon Failed.</summary>
public sealed class ServiceStatusSource(ServiceCommands commands) : IServiceStatusSource
{
    public async Task<ServiceStatusResult> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        IpcResponse response;
        try
        {
            response = await commands.RequestAsync(IpcCommands.ServiceStatus, null, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return new(ServiceConnectionState.Unavailable, null, Strings.Service_Unavailable);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException)
        {
            return new(ServiceConnectionState.Failed, null, exception.Message);
        }
        return response.Status switch
        {
            IpcStatus.Ok when response.Payload?.Deserialize<ServiceStatusDto>(IpcConstants.JsonOptions) is { } status =>
                new(ServiceConnectionState.Connected, status, null),
            IpcStatus.Denied => new(ServiceConnectionState.Denied, null, ServiceCommands.Translate(response.Error)),
            _ => new(ServiceConnectionState.Failed, null, ServiceCommands.Translate(response.Error)),
        };
    }
}
