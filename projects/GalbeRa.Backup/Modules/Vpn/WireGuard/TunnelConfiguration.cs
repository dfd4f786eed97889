namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// A parsed tunnel configuration — the decoded form of a <c>.conf</c> file.
/// </summary>
/// <remarks>
/// <para>
/// The <c>[Interface]</c> section holds the private key, so the whole object
/// graph is <see cref="IDisposable"/>: disposing it zeroes every key in it.
/// It implements <see cref="IDisposable"/> rather than
/// <see cref="IAsyncDisposable"/> because there is nothing to await.
/// </para>
/// <para>
/// <see cref="ToString()"/> never shows key material.
/// </para>
/// </remarks>
public sealed class TunnelConfiguration : IDisposable
{
    /// <summary>The internal tunnel identifier — the file name without <c>.conf</c>.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// The name shown to the user, or <see langword="null"/>. Never used as a
    /// filesystem, registry or service name — only <see cref="Name"/> is.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary><see cref="DisplayName"/>, falling back to <see cref="Name"/>.</summary>
    public string EffectiveDisplayName => string.IsNullOrEmpty(DisplayName) ? Name : DisplayName;

    /// <summary>The single <c>[Interface]</c> section.</summary>
    public required InterfaceSection Interface { get; init; }

    /// <summary>The <c>[Peer]</c> sections, in file order.</summary>
    public IReadOnlyList<PeerSection> Peers { get; init; } = Array.Empty<PeerSection>();

    /// <summary>
    /// Shows the tunnel name and peer count. Never any key material, in any
    /// section.
    /// </summary>
    public override string ToString()
        => $"TunnelConfiguration {{ Name = {Name}, DisplayName = {DisplayName}, "
            + $"Peers = {Peers.Count}, PrivateKey = **** }}";

    /// <summary>
    /// Zeroes every key in the graph: the private key and each peer's public
    /// and preshared keys.
    /// </summary>
    public void Dispose()
    {
        // Null keys are skipped. TunnelKey.Dispose is idempotent, so disposing the configuration
        // twice is harmless. Writing it afterwards throws ObjectDisposedException.
        Interface.PrivateKey?.Dispose();
        foreach (var peer in Peers)
        {
            // Peer public keys are zeroed too, so every key in the graph ends up unreadable after
            // disposal.
            peer.PublicKey?.Dispose();
            peer.PresharedKey?.Dispose();
        }
    }
}
