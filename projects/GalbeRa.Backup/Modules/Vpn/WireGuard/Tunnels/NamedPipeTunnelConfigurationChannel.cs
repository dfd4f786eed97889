using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Native;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

/// <summary>
/// Windows pipes <c>\\.\pipe\GalbeRa.Backup.Tunnel\(Name).conf.dpapi</c>: one per
/// tunnel, opened by the VPN before the service asks for its configuration, for clients
/// of the VPN's own identity only. The server is created without the option that would
/// let it take over a pipe already existing with the same identifier: the opening fails
/// rather than connecting to what is not ours.
/// </summary>
public sealed partial class NamedPipeTunnelConfigurationChannel : ITunnelConfigurationChannel
{
    public const string PipeFolder = "GalbeRa.Backup.Tunnel";
    public const string PathPrefix = "\\\\.\\pipe\\" + PipeFolder + "\\";
    public const string Extension = ".conf.dpapi";

    /// <summary>A process that is not expected may canvass a few times: the offer refuses
    /// it without closing the pipe; beyond this number the attempt is abandoned, so that
    /// one canvasser cannot hold the configuration of a tunnel hostage.</summary>
    private const int MaxRefusedClients = 4;

    private readonly TimeSpan _timeout;
    private readonly ILogger<NamedPipeTunnelConfigurationChannel> _logger;

    public NamedPipeTunnelConfigurationChannel(ILogger<NamedPipeTunnelConfigurationChannel> logger, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        _timeout = timeout ?? TimeSpan.FromSeconds(30);
    }

    public string PathOf(string tunnelName)
    {
        return "\\\\.\\pipe\\" + PipeNameOf(tunnelName);
    }

    public static bool TryParsePath(string path, out string tunnelName)
    {
        tunnelName = string.Empty;
        if (path is null || !path.StartsWith(PathPrefix, StringComparison.Ordinal) || !path.EndsWith(Extension, StringComparison.Ordinal))
        {
            return false;
        }
        string name = path[PathPrefix.Length..^Extension.Length];
        if (!TunnelName.IsValid(name))
        {
            return false;
        }
        tunnelName = name;
        return true;
    }

    // The encoded configuration is copied: the service asks for it after the pass of the
    // backend, which then zeroes its own part.
    public ITunnelConfigurationOffer Offer(string tunnelName, ReadOnlyMemory<byte> encoded, Func<int, bool> isExpectedClient)
    {
        ArgumentNullException.ThrowIfNull(isExpectedClient);
        var name = PipeNameOf(tunnelName);
        NamedPipeServerStream server;
        try
        {
            server = new NamedPipeServerStream(
                name,
                PipeDirection.Out,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A pipe bearing this identifier already exists: not under our identity,
            // never under our ownership.
            LogPipeTaken(_logger, tunnelName);
            throw new TunnelBackendException("The configuration channel of the tunnel could not be opened.", exception)
            {
                Code = "vpn.start-channel-taken"
            };
        }
        return new PipeOffer(server, encoded.ToArray(), isExpectedClient, _timeout, tunnelName, _logger);
    }

    private static string PipeNameOf(string tunnelName)
    {
        if (!TunnelName.IsValid(tunnelName))
        {
            throw new ArgumentException("The tunnel name is not valid.", nameof(tunnelName));
        }
        return PipeFolder + "\\" + tunnelName + Extension;
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Configuration channel of tunnel {TunnelName} already taken by another process.")]
    private static partial void LogPipeTaken(ILogger logger, string tunnelName);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Configuration of tunnel {TunnelName} refused to process {ProcessId}, which is not its service.")]
    private static partial void LogClientRefused(ILogger logger, string tunnelName, uint processId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Configuration of tunnel {TunnelName} handed in memory to its service.")]
    private static partial void LogDelivered(ILogger logger, string tunnelName);

    private sealed class PipeOffer : ITunnelConfigurationOffer
    {
        private readonly NamedPipeServerStream _server;
        private readonly byte[] _content;
        private readonly CancellationTokenSource _stop = new();

        public PipeOffer(NamedPipeServerStream server, byte[] content, Func<int, bool> isExpectedClient, TimeSpan timeout, string tunnelName, ILogger logger)
        {
            _server = server;
            _content = content;
            _stop.CancelAfter(timeout);
            Delivered = ServeAsync(isExpectedClient, tunnelName, logger);
        }

        public Task Delivered { get; }

        public async ValueTask DisposeAsync()
        {
            await _stop.CancelAsync();
            try
            {
                await Delivered;
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException or TunnelBackendException or ObjectDisposedException)
            {
                // The pipe is closed either way: a read started by the service against a
                // closed pipe is the service's business, and its failure its own.
            }
            await _server.DisposeAsync();
            CryptographicOperations.ZeroMemory(_content);
            _stop.Dispose();
        }

        // The expected client is the service, not the SCM. A canvass of another process is
        // refused without closing the pipe; after too many refusals, or at the timeout,
        // the offer is abandoned.
        private async Task ServeAsync(Func<int, bool> isExpectedClient, string tunnelName, ILogger logger)
        {
            int refused = 0;
            while (true)
            {
                await _server.WaitForConnectionAsync(_stop.Token);
                if (Kernel32.GetNamedPipeClientProcessId(_server.SafePipeHandle, out uint processId)
                    && processId != 0
                    && isExpectedClient((int)processId))
                {
                    break;
                }
                LogClientRefused(logger, tunnelName, processId);
                _server.Disconnect();
                if (refused + 1 >= MaxRefusedClients)
                {
                    throw new TunnelBackendException("The configuration of the tunnel was asked by other processes only.")
                    {
                        Code = "vpn.start-configuration-not-taken"
                    };
                }
                refused++;
            }
            await _server.WriteAsync(_content, _stop.Token);
            await _server.FlushAsync(_stop.Token);
            // The tunnel reads what is written on the pipe to the end: the offer is only
            // ended once it has been taken. The buffer is erased the moment it is.
            _server.WaitForPipeDrain();
            CryptographicOperations.ZeroMemory(_content);
            await _server.DisposeAsync();
            LogDelivered(logger, tunnelName);
        }
    }
}
