namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

/// <summary>The state of a tunnel's service.</summary>
public enum TunnelState
{
    Stopped,
    Starting,
    Running,
    Stopping,

    /// <summary>The state could not be read.</summary>
    Faulted,
}

/// <summary>Starts, stops, lists and reads the tunnels of the machine.</summary>
public interface ITunnelBackend
{
    /// <summary>Starts the tunnel <see cref="TunnelDefinition.Name"/> with its configuration.</summary>
    /// <exception cref="TunnelBackendException">The tunnel did not start.</exception>
    Task StartAsync(TunnelDefinition definition, CancellationToken cancellationToken);

    /// <summary>Stops and removes the tunnel; a tunnel that is not there is a success.</summary>
    Task StopAsync(string tunnelName, CancellationToken cancellationToken);

    /// <summary>The names of the tunnels installed on the machine.</summary>
    Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken);

    /// <summary>The state of the tunnel and, while it runs, its statistics.</summary>
    Task<TunnelStatus> GetStatusAsync(string tunnelName, CancellationToken cancellationToken);
}

/// <summary>Hands a tunnel's configuration to its service, in memory.</summary>
public interface ITunnelConfigurationChannel
{
    /// <summary>The path the tunnel service is given to read its configuration from.</summary>
    string PathOf(string tunnelName);

    /// <summary>Offers <paramref name="encoded"/> to the first client <paramref name="isExpectedClient"/> accepts (by process id).</summary>
    ITunnelConfigurationOffer Offer(string tunnelName, ReadOnlyMemory<byte> encoded, Func<int, bool> isExpectedClient);
}

/// <summary>One pending offer; disposing it withdraws it.</summary>
public interface ITunnelConfigurationOffer : IAsyncDisposable
{
    /// <summary>Completes once the service has taken the configuration.</summary>
    Task Delivered { get; }
}

/// <summary>Reads the statistics of a tunnel's adapter.</summary>
public interface IAdapterStatisticsReader
{
    /// <summary>The statistics, or null when the adapter cannot be read.</summary>
    AdapterStatistics? TryRead(string adapterName);
}
