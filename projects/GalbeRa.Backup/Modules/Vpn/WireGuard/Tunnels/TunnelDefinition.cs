namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

/// <summary>
/// What starts a tunnel: its name and its configuration, which the text form never shows.
/// </summary>
public sealed class TunnelDefinition
{
    public TunnelDefinition(string name, ReadOnlyMemory<byte> configurationUtf8)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (configurationUtf8.IsEmpty)
        {
            throw new ArgumentException("The tunnel configuration must not be empty.", nameof(configurationUtf8));
        }
        Name = name;
        ConfigurationUtf8 = configurationUtf8;
    }

    public string Name { get; }
    public ReadOnlyMemory<byte> ConfigurationUtf8 { get; }

    public override string ToString()
    {
        return $"TunnelDefinition {{ Name = {Name}, Configuration = **** }}";
    }
}
