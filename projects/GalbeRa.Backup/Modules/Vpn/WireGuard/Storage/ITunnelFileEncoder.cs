namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Storage;

/// <summary>Protects a tunnel configuration for its tunnel only.</summary>
public interface ITunnelFileEncoder
{
    /// <summary>The extension of a protected tunnel file.</summary>
    string FileExtension { get; }

    byte[] Encode(string tunnelName, ReadOnlySpan<byte> configurationUtf8);

    /// <exception cref="InvalidDataException">The content is not this tunnel's.</exception>
    byte[] Decode(string tunnelName, ReadOnlySpan<byte> fileContent);
}
