/*
 * Parses and policy-checks WireGuard configurations, starts and stops tunnels through the backend,
 * and reports their state. Check and ConnectAsync both run ConfParser and then WireGuardPolicy.
 * Check collects issues, while ConnectAsync throws on any error and sends the backend UTF-8 bytes
 * rebuilt without DNS. Backend, missing-library and unexpected failures on start become
 * VpnException with a diagnostic code. CloseLeftoversAsync merges the backend's tunnel list with
 * the names of protected files in the active directory and stops each valid name.
 */
using System.Globalization;
using GalbeRa.Backup.Modules.Vpn.Contracts;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Configuration;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Storage;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// Le provider WireGuard embarqué : vérification, connexion,
/// déconnexion et lecture de l'état du réseau privé virtuel.
/// </summary>
public sealed partial class WireGuardProvider : IVpnProvider
{
    private readonly ITunnelBackend _backend;
    private readonly IProtectedFileSystem _fileSystem;
    private readonly IKeyPairGenerator _keys;
    private readonly WireGuardPaths _paths;
    private readonly ILogger<WireGuardProvider> _logger;

    public WireGuardProvider(
        ITunnelBackend backend,
        IProtectedFileSystem fileSystem,
        IKeyPairGenerator keys,
        WireGuardPaths paths,
        ILogger<WireGuardProvider> logger)
    {
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(paths);
        _backend = backend;
        _fileSystem = fileSystem;
        _keys = keys;
        _paths = paths;
        _logger = logger;
    }

    public string Type => "wireguard";

    public VpnCheck Check(string tunnelName, string configuration)
    {
        // Parse issues are mapped first; the policy runs only when parsing succeeded.
        var parsed = ConfParser.Parse(tunnelName, configuration);
        var errors = parsed.Errors.Select(ToIssue).ToList();
        var warnings = parsed.Warnings.Select(ToIssue).ToList();
        if (!parsed.Succeeded)
        {
            // A failed parse may still carry a partial configuration, which is disposed here.
            parsed.Configuration?.Dispose();
            return new VpnCheck(errors, warnings, null);
        }

        using var tunnel = parsed.Configuration!;
        var policy = WireGuardPolicy.Check(tunnel);
        errors.AddRange(policy.Errors);
        warnings.AddRange(policy.Warnings);
        // Warnings do not block the summary; only errors from the parser or the policy suppress
        // it.
        return new VpnCheck(errors, warnings, errors.Count == 0 ? Summarize(tunnel) : null);
    }

    public async Task ConnectAsync(VpnProfile profile, string configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Same checks as Check, but warnings are ignored and the first blocking problem throws.
        var parsed = ConfParser.Parse(profile.TunnelName, configuration);
        if (!parsed.Succeeded)
        {
            parsed.Configuration?.Dispose();
            throw new VpnException("vpn.configuration-invalid", "The configuration of the VPN is not valid.");
        }

        using var tunnel = parsed.Configuration!;
        var policy = WireGuardPolicy.Check(tunnel);
        if (policy.Errors.Count > 0)
        {
            throw new VpnException("vpn.configuration-invalid", "The configuration of the VPN is refused by the policy of Backup.");
        }

        // WithoutDns keeps only the name, private key, listen port, addresses, MTU and peers, so
        // every other interface setting is dropped from the bytes sent to the backend.
        var bytes = ConfWriter.WriteUtf8(WithoutDns(tunnel));
        try
        {
            // Cancellation is not caught and propagates as is. A VpnException is also excluded
            // from the last handler, so it is never wrapped twice.
            await _backend.StartAsync(new TunnelDefinition(profile.TunnelName, bytes), cancellationToken).ConfigureAwait(false);
        }
        catch (TunnelBackendException exception)
        {
            // The backend's code is used when present, otherwise "vpn.start-failed". The detail
            // falls back to the native error code in invariant culture; for example, no code, no
            // detail and native code 5 give "vpn.start-failed: 5".
            throw new VpnException(
                WithDetail(exception.Code ?? "vpn.start-failed", exception.Detail ?? exception.NativeErrorCode?.ToString(CultureInfo.InvariantCulture)),
                "Windows could not start the VPN.",
                exception);
        }
        catch (DllNotFoundException exception)
        {
            throw new VpnException(WithDetail("vpn.start-files-missing", "GalbeRa.Backup.Tunnel.dll, wireguard.dll"), "The WireGuard libraries of Backup are missing.", exception);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not VpnException)
        {
            // The detail is the exception's type name plus its HResult as eight uppercase hex
            // digits.
            throw new VpnException(
                WithDetail("vpn.start-unexpected", $"{exception.GetType().Name} 0x{exception.HResult:X8}"),
                "Unexpected error while starting the VPN.",
                exception);
        }
        finally
        {
            // The serialized configuration is zeroed whether the start succeeds or throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public async Task DisconnectAsync(VpnProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Backend exceptions from stopping propagate unwrapped.
        await _backend.StopAsync(profile.TunnelName, cancellationToken).ConfigureAwait(false);
    }

    public async Task<VpnLinkStatus> GetStatusAsync(VpnProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var status = await _backend.GetStatusAsync(profile.TunnelName, cancellationToken).ConfigureAwait(false);
        // Stopped maps to Absent; any state not listed falls through to Down.
        var state = status.State switch
        {
            TunnelState.Running => VpnLinkState.Up,
            TunnelState.Starting or TunnelState.Stopping => VpnLinkState.Changing,
            TunnelState.Faulted => VpnLinkState.Faulted,
            TunnelState.Stopped => VpnLinkState.Absent,
            _ => VpnLinkState.Down,
        };
        return new VpnLinkStatus(state, status.LatestHandshake, status.ReceivedBytes, status.SentBytes);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> CloseLeftoversAsync(CancellationToken cancellationToken)
    {
        // Only tunnels whose stop call returned without a TunnelBackendException are added to this
        // list.
        var closed = new List<string>();

        // Les noms issus des fichiers protégés ne sont pas fiables avant contrôle : un intrus ne doit pas
        // pouvoir obtenir l'arrêt d'un tunnel tiers, ni faire accepter un nom illisible.
        var formerFiles = _fileSystem.ListFiles(_paths.ActiveDirectory, TunnelServiceHostExtension)
            .Select(fileName => fileName[..^TunnelServiceHostExtension.Length]);
        IReadOnlyList<string> names;
        try
        {
            names = await _backend.ListAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TunnelBackendException exception)
        {
            // Si l'énumération échoue, les fichiers protégés servent de filet.
            LogLeftoverFailed(_logger, "*", exception);
            // A failed listing is logged with "*" as the name, and the file names alone are then
            // tried.
            names = [];
        }

        // Duplicates are compared ignoring case, and the first spelling seen is kept. Backend
        // names come first, so "Office" from the backend and "office" from a file give a single
        // stop of "Office".
        foreach (var tunnelName in names.Concat(formerFiles).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Names are validated before any stop call, and invalid ones are skipped silently.
            if (!TunnelName.IsValid(tunnelName))
            {
                continue;
            }

            try
            {
                await _backend.StopAsync(tunnelName, cancellationToken).ConfigureAwait(false);
                closed.Add(tunnelName);
            }
            catch (TunnelBackendException exception)
            {
                // One failed stop is logged and the loop moves on to the remaining tunnels. Other
                // exception types end the method.
                LogLeftoverFailed(_logger, tunnelName, exception);
            }
        }

        return closed;
    }

    /// <remarks>Extension des fichiers protégés des configurations actives.</remarks>
    private static string TunnelServiceHostExtension => ".conf.dpapi";

    /// <summary>Joint un détail au code pour aider le diagnostic (code seul s'il est absent).</summary>
    internal static string WithDetail(string code, string? detail)
        => string.IsNullOrWhiteSpace(detail) ? code : code + ": " + detail;

    private static TunnelConfiguration WithoutDns(TunnelConfiguration tunnel)
        => new()
        {
            Name = tunnel.Name,
            Interface = new InterfaceSection
            {
                PrivateKey = tunnel.Interface.PrivateKey,
                ListenPort = tunnel.Interface.ListenPort,
                Addresses = tunnel.Interface.Addresses,
                Mtu = tunnel.Interface.Mtu,
            },
            Peers = tunnel.Peers,
        };

    /// <summary>
    /// Keeps the issue's code, line number and key.
    /// </summary>
    private static VpnIssue ToIssue(ConfIssue issue) => new(issue.Code, issue.LineNumber, issue.Key);

    /// <summary>
    /// Builds the information shown after a successful check: the first endpoint, the interface
    /// addresses, every allowed IP and the derived public key. Key derivation is skipped when there
    /// is no private key. If the native library, its entry point or the cryptography fails, the
    /// failure is logged and the summary continues with a null key.
    /// </summary>
    private VpnSummary Summarize(TunnelConfiguration tunnel)
    {
        string? publicKey = null;
        var privateKey = tunnel.Interface.PrivateKey;
        if (privateKey is not null)
        {
            try
            {
                using var derived = _keys.DerivePublicKey(privateKey);
                publicKey = derived.ToBase64String();
            }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException
                                                           or System.Security.Cryptography.CryptographicException)
            {
                // Affichage informatif : la vérification reste utilisable sans la clé publique.
                LogPublicKeyUnavailable(_logger, exception);
            }
        }

        // Peers are scanned in order for the first non-blank endpoint; the value is null when none
        // has one.
        var firstEndpoint = tunnel.Peers.Select(peer => peer.Endpoint).FirstOrDefault(endpoint => !string.IsNullOrWhiteSpace(endpoint));
        // Allowed IPs of all peers are flattened in peer order.
        return new VpnSummary(
            firstEndpoint,
            [.. tunnel.Interface.Addresses],
            [.. tunnel.Peers.SelectMany(peer => peer.AllowedIps)],
            publicKey);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The VPN tunnel {TunnelName} left up by a previous run could not be closed.")]
    private static partial void LogLeftoverFailed(ILogger logger, string tunnelName, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The public key of the VPN could not be derived.")]
    private static partial void LogPublicKeyUnavailable(ILogger logger, Exception exception);
}
