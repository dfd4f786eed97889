namespace GalbeRa.Backup.App.Services;

public interface IServiceStatusSource
{
    Task<ServiceStatusResult> GetStatusAsync(CancellationToken cancellationToken);
}

public enum ServiceConnectionState
{
    Checking,
    Connected,
    Unavailable,
    Denied,
    Failed
}
