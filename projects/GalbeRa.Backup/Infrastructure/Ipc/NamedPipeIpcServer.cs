/*
 * Accepts local connections, identifies each caller, and passes their framed requests to the
 * dispatcher. On Windows it creates one named-pipe instance per client, with an ACL from
 * Security(); elsewhere it binds a Unix socket and reads the peer's uid from the kernel. Both
 * accept loops take a slot from a shared semaphore before accepting and hand each client to a
 * detached task, which releases the slot when it finishes. ServeAsync is common to both transports
 * and keeps a per-account connection count in _pending, shared by all client tasks.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalbeRa.Backup.Infrastructure.Ipc;

/// <summary>
/// Le serveur du canal <see cref="PipeServerOptions.Name"/>. Sous Windows un tube nommé, ouvert aux comptes
/// authentifiés de cet ordinateur et fermé au réseau, l'appelant étant pris de son jeton ; ailleurs une socket Unix
/// ouverte à tous les comptes locaux, l'appelant étant l'utilisateur du pair (uid), root tenant lieu des
/// administrateurs. Les messages suivent <see cref="IpcFraming"/> ; chaque requête passe par
/// <see cref="IpcDispatcher"/>, qui décide de ce que l'appelant peut faire.
/// </summary>
public sealed class NamedPipeIpcServer(
    IOptions<PipeServerOptions> options, IpcDispatcher dispatcher, ILogger<NamedPipeIpcServer> logger) : BackgroundService
{
    /// <summary>
    /// Linux values of SOL_SOCKET and SO_PEERCRED, passed to GetRawSocketOption.
    /// </summary>
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    /// <summary>
    /// Open connections per caller SID, compared case-insensitively. ServeAsync increments on entry
    /// and decrements in finally, so entries stay in the dictionary at zero rather than being
    /// removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _pending = new(StringComparer.OrdinalIgnoreCase);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = options.Value;
        // Limits how many clients are served at once; a configured 0 or negative value still gives
        // one slot.
        using var slots = new SemaphoreSlim(Math.Max(1, settings.MaxConnections));
        try
        {
            if (OperatingSystem.IsWindows())
            {
                await ServeWindowsAsync(settings, slots, stoppingToken);
            }
            else
            {
                await ServeUnixAsync(settings, slots, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task ServeUnixAsync(PipeServerOptions settings, SemaphoreSlim slots, CancellationToken stoppingToken)
    {
        var path = IpcFraming.SocketPath(settings.Name);
        // Removes a socket file left by an earlier run, since Bind fails on an existing path.
        File.Delete(path);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        try
        {
            // Every local account may connect; the role of the caller decides what it may do.
            File.SetUnixFileMode(path, (UnixFileMode)0b110_110_110);
            listener.Listen(Math.Max(1, settings.MaxConnections));
            logger.LogInformation("Pipe {Name} listening on {Path}", settings.Name, path);
            while (true)
            {
                // The slot is taken before accepting, so with MaxConnections 4 a fifth client
                // waits in the listen backlog until a handler ends. If accept fails, including on
                // cancellation, the slot is returned before rethrowing.
                await slots.WaitAsync(stoppingToken);
                Socket client;
                try
                {
                    client = await listener.AcceptAsync(stoppingToken);
                }
                catch
                {
                    slots.Release();
                    throw;
                }
                // The handler runs detached and from here owns both the socket and the slot;
                // CancellationToken.None makes sure it starts, and therefore releases them, even
                // during shutdown.
                _ = Task.Run(() => ServeUnixClientAsync(client, settings, slots, stoppingToken), CancellationToken.None);
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    private async Task ServeUnixClientAsync(Socket client, PipeServerOptions settings, SemaphoreSlim slots, CancellationToken stoppingToken)
    {
        try
        {
            // struct ucred { pid_t pid; uid_t uid; gid_t gid; } of the peer, as the kernel saw it at connect.
            var credentials = new byte[12];
            // The 12 bytes are pid, uid and gid as 4-byte values, so the uid is read at offset 4.
            client.GetRawSocketOption(SolSocket, SoPeerCred, credentials);
            var caller = UnixAccounts.Caller(BitConverter.ToUInt32(credentials, 4));
            // The stream owns the socket; the later client.Dispose in finally is a second,
            // harmless dispose.
            await using var stream = new NetworkStream(client, ownsSocket: true);
            await ServeAsync(stream, caller, settings, stoppingToken);
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            logger.LogDebug(exception, "Pipe connection ended");
        }
        finally
        {
            client.Dispose();
            // Runs on every outcome, including unexpected exceptions, so the semaphore count is
            // restored.
            slots.Release();
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task ServeWindowsAsync(PipeServerOptions settings, SemaphoreSlim slots, CancellationToken stoppingToken)
    {
        logger.LogInformation("Pipe {Name} listening", settings.Name);
        while (true)
        {
            await slots.WaitAsync(stoppingToken);
            NamedPipeServerStream pipe;
            try
            {
                // A fresh instance is created for each connection, with the maximum instance count
                // set to MaxConnections and default buffer sizes.
                pipe = NamedPipeServerStreamAcl.Create(
                    settings.Name, PipeDirection.InOut, Math.Max(1, settings.MaxConnections), PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, 0, 0, Security());
            }
            catch
            {
                slots.Release();
                throw;
            }
            try
            {
                // If waiting fails, the unconnected pipe is disposed and its slot released before
                // rethrowing to ExecuteAsync.
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch
            {
                await pipe.DisposeAsync();
                slots.Release();
                throw;
            }
            _ = Task.Run(() => ServeWindowsClientAsync(pipe, settings, slots, stoppingToken), CancellationToken.None);
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task ServeWindowsClientAsync(NamedPipeServerStream pipe, PipeServerOptions settings, SemaphoreSlim slots, CancellationToken stoppingToken)
    {
        try
        {
            WindowsIdentity? identity = null;
            // RunAsClient impersonates the connected client, so GetCurrent returns the client's
            // token, opened for query, duplicate and impersonate access.
            pipe.RunAsClient(() => identity = WindowsIdentity.GetCurrent(
                TokenAccessLevels.Query | TokenAccessLevels.Duplicate | TokenAccessLevels.Impersonate));
            using var token = new WindowsCallerToken(identity!);
            // Groups may be null, which gives an empty list; deny-only groups come from the
            // DenyOnlySid claims.
            var caller = new CallerIdentity(
                identity!.Name,
                identity.User!.Value,
                [.. identity.Groups?.Select(g => g.Value) ?? []],
                [.. identity.Claims.Where(c => c.Type == ClaimTypes.DenyOnlySid).Select(c => c.Value)],
                token.IsElevated)
            {
                Token = token,
            };
            await ServeAsync(pipe, caller, settings, stoppingToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ObjectDisposedException or OperationCanceledException)
        {
            logger.LogDebug(exception, "Pipe connection ended");
        }
        finally
        {
            await pipe.DisposeAsync();
            slots.Release();
        }
    }

    /// <summary>
    /// Sert les requêtes d'une connexion l'une après l'autre. Chacune doit arriver entière dans le délai ; un compte
    /// qui tient déjà trop de connexions reçoit un refus à sa première requête.
    /// </summary>
    private async Task ServeAsync(Stream stream, CallerIdentity caller, PipeServerOptions settings, CancellationToken stoppingToken)
    {
        // Computed once per connection. With MaxPendingPerAccount 2, a third simultaneous
        // connection of the same SID counts 3, exceeds the limit, and has each of its requests
        // denied until it closes.
        var busy = _pending.AddOrUpdate(caller.Sid, 1, (_, count) => count + 1) > settings.MaxPendingPerAccount;
        try
        {
            while (true)
            {
                IpcRequest? request;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
                {
                    // The timeout restarts for each request and also covers idle waiting, so a
                    // connection with no complete message within RequestTimeout is closed without
                    // a reply.
                    timeout.CancelAfter(settings.RequestTimeout);
                    try
                    {
                        request = await IpcFraming.ReadAsync<IpcRequest>(stream, timeout.Token);
                    }
                    catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception exception) when (exception is InvalidDataException or JsonException or EndOfStreamException)
                    {
                        logger.LogWarning("Malformed pipe message from {Caller}", caller.Name);
                        // The correlation id is unknown here, so the Invalid reply carries an
                        // empty one and the connection is then closed.
                        await IpcFraming.WriteAsync(stream, new IpcResponse(string.Empty, IpcStatus.Invalid, null, "invalid-request"), stoppingToken);
                        return;
                    }
                }
                // A null request ends the connection without a reply.
                if (request is null)
                {
                    return;
                }

                IpcResponse response;
                if (busy)
                {
                    logger.LogWarning("Pipe request of {Caller} refused: too many connections of this account", caller.Name);
                    response = new IpcResponse(request.CorrelationId, IpcStatus.Denied, null, "service.busy");
                }
                else if (string.IsNullOrWhiteSpace(request.Command))
                {
                    response = new IpcResponse(request.CorrelationId, IpcStatus.Invalid, null, "invalid-request");
                }
                else
                {
                    try
                    {
                        // Errors from the dispatcher, other than cancellation, become an
                        // InternalError reply with a generic text and the connection continues;
                        // cancellation propagates to the client handler.
                        response = await dispatcher.DispatchAsync(caller, request, stoppingToken);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        logger.LogError(exception, "Pipe command {Command} failed for {Caller}", request.Command, caller.Name);
                        response = new IpcResponse(request.CorrelationId, IpcStatus.InternalError, null, "The command failed; see the service log.");
                    }
                }
                // Written with stoppingToken only, so the request timeout does not limit sending
                // the reply.
                await IpcFraming.WriteAsync(stream, response, stoppingToken);
            }
        }
        finally
        {
            // The add value 0 covers a missing key; otherwise the count drops by one.
            _pending.AddOrUpdate(caller.Sid, 0, (_, count) => count - 1);
        }
    }

    /// <summary>Comptes authentifiés de cet ordinateur : lire et écrire ; SYSTEM, Administrateurs et le service : tout ; le réseau : rien.</summary>
    [SupportedOSPlatform("windows")]
    private static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        // The Deny entry for the NETWORK SID shuts out remote clients even though they also belong
        // to Authenticated Users.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        // ReadWrite is enough to connect and exchange messages without full control of the pipe.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        using var self = WindowsIdentity.GetCurrent();
        // The service's own account keeps full control, which matters when it runs under an
        // account other than SYSTEM.
        security.AddAccessRule(new PipeAccessRule(self.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }
}
