namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Services;

/// <summary>The service control manager, as far as the tunnel services need it. Failures are <see cref="System.ComponentModel.Win32Exception"/>.</summary>
public interface IServiceControlManager
{
    /// <summary>The status of the service, or null when it is not installed.</summary>
    ServiceStatusInfo? Query(string serviceName);

    void Create(TunnelServiceSpec spec);

    void StartService(string serviceName);

    /// <summary>Asks the service to stop; a service not installed or already stopped is left so.</summary>
    void StopService(string serviceName);

    /// <summary>Marks the service for deletion; a service not installed is left so.</summary>
    void DeleteService(string serviceName);

    /// <summary>The names of the installed services starting with <paramref name="prefix"/>.</summary>
    IReadOnlyList<string> ListServiceNames(string prefix);
}
