/*
 * Fetches a ServiceStatusResult asynchronously; ServiceConnectionState defines five named
 * connection states.
 */
namespace GalbeRa.Backup.App.Services;

public interface IServiceStatusSource
{
    Task<ServiceStatusResult> GetStatusAsync(CancellationToken cancellationToken = default);
}

public enum ServiceConnectionState
{
    Checking,
    Connected,
    Unavailable,
    Denied,
    Failed
}
