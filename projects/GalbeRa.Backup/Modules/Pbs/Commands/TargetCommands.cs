using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Domain.Targets;
using GalbeRa.Backup.Modules.Pbs.Api;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Modules.Pbs.Commands;

/// <summary>
/// IPC handlers for the PBS targets: list, save (the password or token secret goes to the secret store, never
/// back to a client), delete and test. A test may carry a typed secret, used for the call and not kept, so a
/// target can be tried before it is saved.
/// </summary>
internal static class TargetCommands
{
    /// <summary>
    /// Each command is registered with the permission its caller needs: listing only reads, while
    /// save, delete and test all need ManageTargets, since each touches or uses credentials.
    /// </summary>
    public static void Add(IServiceCollection services)
    {
        Register(services, "pbs.targets.list", Permission.Read, ListAsync);
        Register(services, "pbs.targets.save", Permission.ManageTargets, SaveAsync);
        Register(services, "pbs.targets.delete", Permission.ManageTargets, DeleteAsync);
        Register(services, "pbs.targets.test", Permission.ManageTargets, TestAsync);
    }

    /// <summary>
    /// Handlers are singletons, and run gets a provider at each call, so stores are resolved per
    /// call rather than captured here.
    /// </summary>
    private static void Register(
        IServiceCollection services,
        string command,
        Permission permission,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
        => services.AddSingleton<IIpcCommandHandler>(sp =>
            new PbsCommand(command, permission, sp.GetRequiredService<IServiceScopeFactory>(), run));

    /// <summary>
    /// The client learns only whether a secret is stored, never the secret or its id.
    /// </summary>
    private static PbsTargetDto ToDto(BackupTarget target) => new(
        target.Id, target.Name, target.Host, target.Port, target.Datastore, target.Namespace,
        target.AuthMethod.ToString(), target.UserId, target.TokenName, target.Fingerprint, target.SecretId is not null);

    /// <summary>
    /// Sorted for display in the current culture; the uniqueness check on save compares ordinally
    /// instead.
    /// </summary>
    private static async Task<object?> ListAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
        => (await services.GetRequiredService<ITargetStore>().ListAsync(cancellationToken))
            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(ToDto)
            .ToList();

    private static async Task<object?> SaveAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<PbsTargetSaveRequest>();
        var store = services.GetRequiredService<ITargetStore>();
        var targets = await store.ListAsync(cancellationToken);
        // An unknown or empty id gives no previous, and Validate then keeps the given id or makes
        // a fresh one for an empty id.
        var previous = targets.FirstOrDefault(t => t.Id == request.Target.Id);
        var target = Validate(request.Target, previous);
        // Names are unique ignoring case; the target itself is excluded, so changing only the
        // casing of its own name passes.
        Require(!targets.Any(t => t.Id != target.Id
            && string.Equals(t.Name, target.Name, StringComparison.OrdinalIgnoreCase)), "pbs.target.name-taken");
        // Null or empty keeps the stored secret; more than 1024 characters is refused.
        Require(request.Secret is null or { Length: <= 1024 }, "pbs.target.secret-invalid");
        if (!string.IsNullOrEmpty(request.Secret))
        {
            // Stored before the target so the returned id is on the target when it is saved; the
            // purpose ties the secret to this target's id.
            target.SecretId = await services.GetRequiredService<ISecretStore>().SaveAsync(
                target.SecretId, PbsConnectionFactory.SecretPurpose(target.Id), request.Secret, cancellationToken);
        }

        // A new target must bring a secret; an existing one may keep its stored one.
        Require(target.SecretId is not null, "pbs.target.secret-required");
        await store.SaveAsync(target, cancellationToken);
        return ToDto(target);
    }

    private static async Task<object?> DeleteAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var id = context.Read<IdRequest>().Id;
        var store = services.GetRequiredService<ITargetStore>();
        var target = (await store.ListAsync(cancellationToken)).FirstOrDefault(t => t.Id == id)
            ?? throw new IpcInvalidRequestException("pbs.target.unknown");
        // A target any job still refers to is refused, so no job is left pointing at a missing
        // target.
        Require(!(await services.GetRequiredService<IJobStore>().ListAsync(cancellationToken)).Any(j => j.TargetId == id),
            "pbs.target.in-use");
        // Target first, then secret: if the secret deletion fails, no stored target refers to a
        // missing secret.
        await store.DeleteAsync(id, cancellationToken);
        if (target.SecretId is { } secretId)
        {
            await services.GetRequiredService<ISecretStore>().DeleteAsync(
                secretId, PbsConnectionFactory.SecretPurpose(id), cancellationToken);
        }

        return null;
    }

    // Version, then datastores: the first proves the address and the certificate, the second the credentials.
    private static async Task<object?> TestAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<PbsTargetSaveRequest>();
        var previous = (await services.GetRequiredService<ITargetStore>().ListAsync(cancellationToken))
            .FirstOrDefault(t => t.Id == request.Target.Id);
        // Validated as a save would be, but nothing is stored; previous only supplies the stored
        // secret reference.
        var target = Validate(request.Target, previous);
        // An empty typed secret is passed as null, the same as none given.
        var connection = await services.GetRequiredService<PbsConnectionFactory>().CreateAsync(
            target, string.IsNullOrEmpty(request.Secret) ? null : request.Secret, cancellationToken);
        using var api = new PbsApiClient(connection);
        // Declared outside the try so a failure on the datastore call still reports the version
        // already read.
        string? version = null;
        IReadOnlyList<string> datastores = [];
        try
        {
            version = (await api.GetVersionAsync(cancellationToken)).Version;
            datastores = await api.ListDatastoresAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is PbsApiException or HttpRequestException or SocketException
            or AuthenticationException or TaskCanceledException or IOException)
        {
            // Only network, TLS, API and timeout failures become a result; any other exception
            // propagates. The server fingerprint is returned whenever the client saw one.
            return new PbsTargetTestResult(false, Code(exception), exception.Message, version,
                api.ServerFingerprint?.ToString(), datastores);
        }

        // Datastore names compare case-sensitively; the list is returned either way.
        var found = datastores.Contains(target.Datastore, StringComparer.Ordinal);
        return new PbsTargetTestResult(found, found ? null : "pbs.target.datastore-unknown", null, version,
            api.ServerFingerprint?.ToString(), datastores);
    }

    /// <summary>
    /// Order matters: specific statuses before the general PbsApiException, and a TLS failure,
    /// direct or wrapped by HttpClient, before the catch-all. HttpClient timeouts surface as
    /// TaskCanceledException too.
    /// </summary>
    private static string Code(Exception exception) => exception switch
    {
        PbsApiException { Status: HttpStatusCode.Unauthorized } => "pbs.auth-failed",
        PbsApiException { Status: HttpStatusCode.Forbidden } => "pbs.permission-denied",
        PbsApiException => "pbs.request-failed",
        AuthenticationException or HttpRequestException { InnerException: AuthenticationException } => "pbs.certificate-untrusted",
        TaskCanceledException => "pbs.timeout",
        _ => "pbs.unreachable",
    };

    // The target as it will be stored; its secret reference stays that of the stored target.
    private static BackupTarget Validate(PbsTargetDto dto, BackupTarget? previous)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // Null strings become empty so the checks below report a code instead of throwing.
        var host = (dto.Host ?? string.Empty).Trim();
        var userId = (dto.UserId ?? string.Empty).Trim();
        var fingerprint = (dto.Fingerprint ?? string.Empty).Trim();
        Require(!string.IsNullOrWhiteSpace(dto.Name) && dto.Name.Trim().Length <= 100, "pbs.target.name-required");
        // 253 is the longest DNS name; CheckHostName also accepts IPv4 and IPv6 literals.
        Require(host.Length is > 0 and <= 253 && Uri.CheckHostName(host) != UriHostNameType.Unknown, "pbs.target.host-invalid");
        Require(dto.Port is > 0 and <= 65535, "pbs.target.port-invalid");
        Require(!string.IsNullOrWhiteSpace(dto.Datastore), "pbs.target.datastore-required");
        // IsDefined refuses numeric text such as "7", which TryParse accepts for any integer.
        Require(Enum.TryParse(dto.AuthMethod, ignoreCase: true, out TargetAuthMethod method)
            && Enum.IsDefined(method), "pbs.target.auth-invalid");
        Require(PbsCredentials.IsValidUserId(userId), "pbs.target.user-invalid");
        // A token name is kept only for ApiToken; for other methods it becomes null whatever the
        // client sent.
        var tokenName = method == TargetAuthMethod.ApiToken ? (dto.TokenName ?? string.Empty).Trim() : null;
        Require(tokenName is null || PbsCredentials.IsValidTokenName(tokenName), "pbs.target.token-invalid");
        CertificateFingerprint? pinned = null;
        // Empty means nothing pinned; a given fingerprint is stored in the parser's normal form.
        Require(fingerprint.Length == 0 || CertificateFingerprint.TryParse(fingerprint, out pinned), "pbs.target.fingerprint-invalid");
        return new BackupTarget
        {
            Id = previous?.Id ?? (dto.Id == Guid.Empty ? Guid.NewGuid() : dto.Id),
            Name = dto.Name.Trim(),
            Host = host,
            Port = dto.Port,
            Datastore = dto.Datastore.Trim(),
            Namespace = (dto.Namespace ?? string.Empty).Trim(),
            AuthMethod = method,
            UserId = userId,
            TokenName = tokenName,
            Fingerprint = pinned?.ToString() ?? string.Empty,
            SecretId = previous?.SecretId,
        };
    }

    /// <summary>
    /// A failed check becomes an IpcInvalidRequestException carrying the code for the client.
    /// </summary>
    private static void Require(bool condition, string code)
    {
        if (!condition)
        {
            throw new IpcInvalidRequestException(code);
        }
    }
}
