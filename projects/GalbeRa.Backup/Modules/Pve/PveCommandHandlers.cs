using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Modules.Pve.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Pve;

/// <summary>
/// IpcCommand handlers for the Proxmox VE module. Endpoints and non-secret credential metadata
/// are kept as a ServiceSettingsStore document; the API token secret is stored only in the
/// secret store - never in the document, never returned to a client.
///
/// The secret is never logged or put into an error. Probing a freshly typed endpoint accepts an
/// explicit secret override which is used for the call but never persisted - that keeps
/// "Verify" usable before the secret is saved, while a stored server reads its secret from the
/// secret store (PveServer.SecretId).
/// </summary>
internal static class PveCommandHandlers
{
    /// <summary>
    /// Each command is a singleton handler that opens its own scope per call (see PveCommand). The
    /// permission registered here is the one the caller must hold.
    /// </summary>
    public static void Add(IServiceCollection services)
    {
        Register(services, "pve.servers.list", Permission.Read, ListServersAsync);
        Register(services, "pve.servers.save", Permission.Admin, SaveServerAsync);
        Register(services, "pve.servers.delete", Permission.Admin, DeleteServerAsync);
        Register(services, "pve.servers.test", Permission.Admin, TestServerAsync);
        Register(services, "pve.jobs.list", Permission.Read,
            (s, c, t) => WithClientAsync(s, c, (api, ct) => api.JobsAsync(ct), t));
        Register(services, "pve.tasks.list", Permission.Read,
            (s, c, t) => WithClientAsync(s, c, (api, ct) => api.BackupTasksAsync(ct), t));
        Register(services, "pve.storages.list", Permission.Read,
            (s, c, t) => WithClientAsync(s, c, (api, ct) => api.StoragesAsync(ct), t));
        Register(services, "pve.jobs.run", Permission.Operate, RunJobAsync);
    }

    /// <summary>
    /// Stable UI error code for a Proxmox VE failure - the caller's language maps it to a
    /// localized message, and no code or message carries a secret value.
    /// </summary>
    public static string Code(Exception ex)
    {
        // The specific status cases must stay above the bare PveApiException case, which catches
        // every remaining status.
        switch (ex)
        {
            case PveApiException { Status: HttpStatusCode.Unauthorized }:
                return "pve.auth-failed";
            case PveApiException { Status: HttpStatusCode.Forbidden }:
                return "pve.permission-denied";
            case PveApiException { Status: HttpStatusCode.NotFound }:
            // A "pve.job-unknown" message maps to not-found whatever its status.
            case PveApiException e when e.Message == "pve.job-unknown":
                return "pve.not-found";
            case PveApiException:
                return "pve.request-failed";
            case AuthenticationException:
            // A TLS handshake failure usually arrives wrapped in HttpRequestException, so both
            // shapes map to the certificate code.
            case HttpRequestException { InnerException: AuthenticationException }:
                return "pve.certificate-untrusted";
            // Callers filter out cancellation the caller requested before calling this, so a
            // TaskCanceledException here is treated as a timeout.
            case TaskCanceledException:
                return "pve.timeout";
            default:
                return "pve.unreachable";
        }
    }

    /// <summary>
    /// Validates a server shape at the IPC boundary. A credential part is refused on a
    /// character that would be re-encoded into a different token ('=', ':', '@', '!', '/', '\');
    /// a fingerprint is stored in its canonical form.
    /// </summary>
    public static PveServer Validate(PveServerDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // Null fields become empty strings, so the length checks below refuse them instead of
        // throwing.
        string host = (dto.Host ?? string.Empty).Trim();
        string userId = (dto.UserId ?? string.Empty).Trim();
        string token = (dto.TokenName ?? string.Empty).Trim();
        string fingerprint = (dto.Fingerprint ?? string.Empty).Trim();

        Require(!string.IsNullOrWhiteSpace(dto.Name) && dto.Name.Trim().Length <= 100, "pve.server.name-required");
        // 253 is the longest DNS name. CheckHostName also accepts IPv4 and IPv6 literals.
        Require(host.Length is > 0 and <= 253 && Uri.CheckHostName(host) != UriHostNameType.Unknown, "pve.server.host-invalid");
        Require(dto.Port is > 0 and <= 65535, "pve.server.port-invalid");
        // The user id must be exactly "user@realm" with both parts non-empty, e.g. "root@pam".
        // "a@b@c" and "@pam" split into the wrong shape and are refused.
        Require(
            userId.Length <= 128 && userId.Split('@') is [{ Length: > 0 } user, { Length: > 0 } realm]
            && user.All(c => c > ' ' && c < 0x7f && c is not ('!' or '/' or ':' or '=' or '@' or '\\'))
            && realm.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'),
            "pve.server.user-invalid");
        Require(
            token.Length is > 0 and <= 64 && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'),
            "pve.server.token-invalid");
        // An empty fingerprint means none is pinned.
        Require(fingerprint.Length == 0 || CertificateFingerprint.TryParse(fingerprint, out _), "pve.server.fingerprint-invalid");

        // Guid.Empty marks a new server and gets a fresh id. The fingerprint is stored as
        // CertificateFingerprint.ToString(), so SameEndpoint compares canonical forms. SecretId is
        // never taken from the client; saving assigns it.
        return new PveServer(
            dto.Id == Guid.Empty ? Guid.NewGuid() : dto.Id,
            dto.Name.Trim(),
            host,
            dto.Port,
            userId,
            token,
            CertificateFingerprint.TryParse(fingerprint, out CertificateFingerprint? pinned) ? pinned.ToString() : string.Empty,
            SecretId: null);
    }

    private static void Register(
        IServiceCollection services,
        string command,
        Permission permission,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run) =>
        services.AddSingleton<IIpcCommandHandler>(sp => new PveCommand(command, permission, sp.GetRequiredService<IServiceScopeFactory>(), run));

    private static void Require(bool condition, string code)
    {
        if (!condition)
        {
            throw new IpcInvalidRequestException(code);
        }
    }

    /// <summary>
    /// A missing "pve" document reads as an empty list.
    /// </summary>
    private static async Task<List<PveServer>> ServersAsync(IServiceProvider services, CancellationToken cancellationToken) =>
        await services.GetRequiredService<IServiceSettingsStore>().ReadAsync<List<PveServer>>("pve", cancellationToken) ?? [];

    /// <summary>
    /// Builds the outbound connection for a server. The secret is resolved in this order: an
    /// explicit override (probing a typed endpoint before it is saved), otherwise the stored
    /// secret whose plaintext never leaves the service process.
    /// </summary>
    private static async Task<PveConnection> ConnectionAsync(IServiceProvider services, PveServer server, string? secretOverride, CancellationToken cancellationToken)
    {
        // The override wins. Otherwise the server must have a SecretId and the store must return a
        // value; either gap gives "pve.server.secret-required".
        string secret = secretOverride
                        ?? await services.GetRequiredService<ISecretStore>().ReadAsync(
                            server.SecretId
                            ?? throw new IpcInvalidRequestException("pve.server.secret-required"),
                            PveServer.SecretPurpose(server.Id),
                            cancellationToken)
                        ?? throw new IpcInvalidRequestException("pve.server.secret-required");

        return new PveConnection(
            server.Host,
            server.Port,
            server.UserId,
            server.TokenName,
            secret,
            CertificateFingerprint.TryParse(server.Fingerprint, out CertificateFingerprint? fingerprint) ? fingerprint : null);
    }

    private static async Task<object?> WithClientAsync<T>(
        IServiceProvider services,
        IpcCommandContext context,
        Func<PveApiClient, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        // An unknown server id is refused before any secret is read.
        Guid id = context.Read<PveServerRequest>().ServerId;
        PveServer server = (await ServersAsync(services, cancellationToken)).FirstOrDefault(s => s.Id == id)
                           ?? throw new IpcInvalidRequestException("pve.server-unknown");

        PveConnection connection = await ConnectionAsync(services, server, null, cancellationToken);
        using PveApiClient api = new(connection);
        // Awaited here, not returned as a task, so the client is disposed only after the call
        // finishes.
        return await work(api, cancellationToken);
    }

    private static async Task<object?> ListServersAsync(IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken) =>
        (await ServersAsync(services, cancellationToken))
        .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
        .Select(s => s.ToDto())
        .ToList();

    /// <summary>
    /// Saves an endpoint. A typed secret is written to the secret store in the same document
    /// update. An empty secret on an existing endpoint keeps the stored one (the edit dialog
    /// never pre-fills a secret) unless the endpoint changed, which invalidates it.
    /// </summary>
    private static async Task<object?> SaveServerAsync(IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        PveServerSaveRequest request = context.Read<PveServerSaveRequest>();
        PveServer server = Validate(request.Server);
        // A null or empty secret is allowed here; whether it is enough is decided inside the
        // update.
        Require(request.Secret is null or { Length: <= 256 }, "pve.server.secret-invalid");

        // The checks run inside the update callback, so they see the document as it is being
        // written rather than an earlier read.
        await services.GetRequiredService<IServiceSettingsStore>().UpdateAsync<List<PveServer>>(
            "pve",
            async current =>
            {
                List<PveServer> servers = current ?? [];
                PveServer? previous = servers.FirstOrDefault(s => s.Id == server.Id);

                Require(!servers.Any(s => s.Id != server.Id && string.Equals(s.Name, server.Name, StringComparison.OrdinalIgnoreCase)), "pve.server.name-taken");

                // The stored secret survives only if host, port, fingerprint, user and token are
                // unchanged, so it is never reused for a different endpoint.
                Guid? secretId = previous is not null && previous.SameEndpoint(server) ? previous.SecretId : null;
                if (!string.IsNullOrEmpty(request.Secret))
                {
                    // A typed secret is saved under the previous server's secret id when there is
                    // one.
                    secretId = await services.GetRequiredService<ISecretStore>().SaveAsync(previous?.SecretId, PveServer.SecretPurpose(server.Id), request.Secret!, cancellationToken);
                }

                // Refuses a new server with no secret, and a changed endpoint whose secret was not
                // retyped.
                Require(secretId is not null, "pve.server.secret-required");
                server = server with { SecretId = secretId };

                // Replacing by id keeps at most one entry per server.
                servers.RemoveAll(s => s.Id == server.Id);
                servers.Add(server);
                return servers;
            },
            cancellationToken);

        return server.ToDto();
    }

    private static async Task<object?> DeleteServerAsync(IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        Guid id = context.Read<PveServerRequest>().ServerId;

        await services.GetRequiredService<IServiceSettingsStore>().UpdateAsync<List<PveServer>>(
            "pve",
            async current =>
            {
                List<PveServer> servers = current ?? [];
                PveServer? server = servers.FirstOrDefault(s => s.Id == id);
                // Deleting an unknown id is a no-op and still succeeds.
                if (server is not null)
                {
                    if (server.SecretId is { } secretId)
                    {
                        // The secret is deleted before the entry, so no stored entry is left
                        // pointing at a removed secret.
                        await services.GetRequiredService<ISecretStore>().DeleteAsync(secretId, PveServer.SecretPurpose(server.Id), cancellationToken);
                    }

                    servers.Remove(server);
                }

                return servers;
            },
            cancellationToken);

        return null;
    }

    /// <summary>
    /// 'Verify' probes the typed endpoint: a typed secret is used without persisting it, an
    /// empty one falls back to the stored secret of the saved server it names, as long as the
    /// endpoint is unchanged.
    /// </summary>
    private static async Task<object?> TestServerAsync(IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        PveServerSaveRequest request = context.Read<PveServerSaveRequest>();
        PveServer server = Validate(request.Server);
        PveServer? saved = (await ServersAsync(services, cancellationToken)).FirstOrDefault(s => s.Id == server.Id);
        // Same rule as saving: the saved secret is used only while the endpoint is unchanged.
        server = server with { SecretId = saved is not null && saved.SameEndpoint(server) ? saved.SecretId : null };

        // An empty typed secret counts as none. With no stored secret either, ConnectionAsync
        // throws before the try, so this is reported as an invalid request, not a failed test.
        PveConnection connection = await ConnectionAsync(services, server, string.IsNullOrEmpty(request.Secret) ? null : request.Secret, cancellationToken);
        using PveApiClient api = new(connection);

        try
        {
            string version = await api.VersionAsync(cancellationToken);
            IReadOnlyList<(string Node, bool Online)> nodes = await api.NodesAsync(cancellationToken);
            // The fingerprint the client saw, if any, is returned on success and on failure alike.
            return new PveTestResult(true, version, [.. nodes.Select(n => n.Node)], api.ServerFingerprint?.ToString(), null, null);
        }
        catch (Exception ex) when (ex is PveApiException or HttpRequestException or AuthenticationException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only a PveApiException message is passed back as detail; other exception messages
            // are not returned.
            return new PveTestResult(false, null, [], api.ServerFingerprint?.ToString(), Code(ex), ex is PveApiException ? ex.Message : null);
        }
    }

    /// <summary>
    /// Runs one backup job on a saved server. The tasks it queued are returned and logged
    /// together with the caller who started it.
    /// </summary>
    private static async Task<object?> RunJobAsync(IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        PveRunJobRequest request = context.Read<PveRunJobRequest>();
        // The job id must be 1 to 64 characters of letters, digits, '-', ':' and '_'. A malformed
        // id gets the same "pve.not-found" as an unknown one.
        Require(request.JobId is { Length: > 0 and <= 64 } && request.JobId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or ':' or '_'), "pve.not-found");

        List<PveServer> servers = await ServersAsync(services, cancellationToken);
        PveServer server = servers.FirstOrDefault(s => s.Id == request.ServerId)
                           ?? throw new IpcInvalidRequestException("pve.server-unknown");

        PveConnection connection = await ConnectionAsync(services, server, null, cancellationToken);
        using PveApiClient api = new(connection);

        IReadOnlyList<string> tasks = await api.RunJobAsync(request.JobId, cancellationToken);

        // Without a logger factory the run goes unlogged; it is not refused.
        ILoggerFactory? loggerFactory = services.GetService<ILoggerFactory>();
        loggerFactory?.CreateLogger(typeof(PveCommandHandlers)).LogInformation(
            "Proxmox VE job {Job} on {Server} started by {Caller}: {Tasks}",
            request.JobId, server.Name, context.Caller.Name, string.Join(", ", tasks));

        return tasks;
    }
}
