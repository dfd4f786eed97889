/*
 * Implements the VPN commands of the service's IPC interface, each registered as a singleton
 * handler that carries a command name, a required permission and a delegate. Every delegate
 * receives a service provider and the call context, and reads and writes the "vpn" section of the
 * settings store, where the profiles live. Only secret ids are kept in that section: each
 * profile's WireGuard text goes to the secret store under a purpose derived from the profile id.
 * Every path that accepts configuration text validates it with the WireGuard provider before
 * storing it. After a profile's configuration changes or the profile is removed, the connection
 * manager is asked to close an idle session.
 */
using System.Linq;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Modules.Vpn.Contracts;
using GalbeRa.Backup.Modules.Vpn.WireGuard;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Vpn;

/// <summary>
/// The <c>vpn.*</c> commands of the service. Reading the state needs only <see cref="Permission.View"/>;
/// <see cref="Permission.Configure"/> changes a profile; parsing, checking and generating a key
/// run in the service (never in the web page).
/// </summary>
internal static partial class VpnCommandHandlers
{
    /// <summary>
    /// Compared against the name after trimming, so surrounding spaces do not count toward the 64
    /// characters.
    /// </summary>
    public const int MaxNameLength = 64;

    // The biggest accepted file (64 KB), kept even against a direct call.
    public const int MaxTextLength = 64 * 1024;

    /// <summary>Registers the commands into <paramref name="services"/>.</summary>
    public static void Add(IServiceCollection services)
    {
        Register(services, "vpn.state", Permission.View, StateAsync);
        Register(services, "vpn.settings.save", Permission.Configure, SaveSettingsAsync);
        Register(services, "vpn.parse", Permission.Configure, ParseAsync);
        Register(services, "vpn.check", Permission.Configure, CheckAsync);
        Register(services, "vpn.key.generate", Permission.Configure, GenerateKeyAsync);
        Register(services, "vpn.save", Permission.Configure, SaveAsync);
        Register(services, "vpn.remove", Permission.Configure, RemoveAsync);
        Register(services, "vpn.test", Permission.Configure, TestAsync);
        Register(services, "vpn.target.set", Permission.Execute, SetTargetAsync);
    }

    /// <summary>
    /// The handler gets the scope factory and the delegate, not a resolved provider, so services
    /// are not captured when the singleton is built.
    /// </summary>
    private static void Register(IServiceCollection services, string command, Permission permission,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
    {
        services.AddSingleton<IIpcCommandHandler>(sp => new VpnCommand(
            command, permission, sp.GetRequiredService<IServiceScopeFactory>(), run));
    }

    /// <summary>
    /// A missing "vpn" section reads as null and becomes default settings, so callers never see
    /// null.
    /// </summary>
    private static async Task<VpnSettings> LoadAsync(
        IServiceProvider services, CancellationToken cancellationToken)
        => await services.GetRequiredService<IServiceSettingsStore>()
                .ReadAsync<VpnSettings>("vpn", cancellationToken)
            ?? new VpnSettings();

    private static Task<object?> StateAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
        => StateCoreAsync(services, cancellationToken);

    private static async Task<object?> StateCoreAsync(
        IServiceProvider services, CancellationToken cancellationToken)
    {
        var manager = services.GetRequiredService<VpnConnectionManager>();
        var settings = await LoadAsync(services, cancellationToken);
        // The code depends only on whether an API address is saved: blank or whitespace gives
        // "vpn.api-not-set", any other value gives "vpn.api-client-pending", and ApiAvailable is
        // always reported as false.
        string? sidecar = string.IsNullOrWhiteSpace(settings.ApiAddress)
            ? "vpn.api-not-set"
            : "vpn.api-client-pending";

        return new VpnStateDto(settings, manager.GetStates(), manager.GetJournal(),
            services.GetServices<IVpnProvider>().Select(p => p.Type).ToArray(),
            ApiAvailable: false, sidecar);
    }

    private static async Task<object?> SaveSettingsAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<VpnSettingsSaveRequest>();
        string? api = string.IsNullOrWhiteSpace(request.ApiAddress) ? null : request.ApiAddress.Trim();

        if (api is not null && (api.Length > 512 || !Uri.TryCreate(api, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)))
        {
            throw new IpcInvalidRequestException("vpn.api-address-invalid");
        }

        // The idle delay may be 0, but the connect timeout must be at least one second; both are
        // capped at one hour.
        RequireSeconds(request.IdleDisconnectSeconds, 0);
        RequireSeconds(request.ConnectTimeoutSeconds, 1);

        // Only the four global fields are replaced on the stored record, so the profile list
        // inside it is kept as stored.
        await services.GetRequiredService<IServiceSettingsStore>().UpdateAsync<VpnSettings>(
            "vpn",
            stored => Task.FromResult((stored ?? new VpnSettings()) with
            {
                ApiAddress = api,
                IdleDisconnectSeconds = request.IdleDisconnectSeconds,
                ConnectTimeoutSeconds = request.ConnectTimeoutSeconds,
                MailOnFailure = request.MailOnFailure
            }), cancellationToken);

        LogSettingsSaved(Logger(services), context.Caller.Name, api ?? "-",
            request.IdleDisconnectSeconds, request.ConnectTimeoutSeconds);

        // Answers with the full state so the caller can refresh without a second request.
        return await StateCoreAsync(services, cancellationToken);
    }

    private static Task<object?> ParseAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<VpnParseRequest>();
        RequireWireGuard(request.Type);

        // Length counts UTF-16 characters, not bytes; empty text is reported with the same code as
        // oversized text.
        if (string.IsNullOrEmpty(request.Text) || request.Text.Length > MaxTextLength)
        {
            throw new IpcInvalidRequestException("vpn.configuration-too-large");
        }

        // The provider check and the parser both run on the raw text; the check result is returned
        // even when parsing yields no configuration.
        var result = Provider(services).Check("import", request.Text);
        using var configuration = ConfParser.Parse("import", request.Text).Configuration;

        if (configuration is null)
        {
            return Task.FromResult<object?>(new VpnParseResult(null, result));
        }

        // A problem found while mapping to form fields is appended to the check errors and the
        // summary is dropped, so the caller does not get a summary for a text the form cannot
        // represent.
        var (fields, issue) = WireGuardForm.FromConf(configuration);
        var check = issue is null
            ? result
            : result with { Errors = result.Errors.Concat([issue]).ToArray(), Summary = null };

        return Task.FromResult<object?>(new VpnParseResult(fields, check));
    }

    private static async Task<object?> CheckAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<VpnCheckRequest>();
        RequireWireGuard(request.Type);

        var fields = request.WireGuard
            ?? throw new IpcInvalidRequestException("vpn.fields-required");

        // With an id, the stored text of that profile is loaded so fields left empty in the form
        // can come from it; an unknown id throws "vpn.profile-unknown".
        string? stored = request.Id is { } id
            ? await StoredTextAsync(services, await LoadAsync(services, cancellationToken), id, cancellationToken)
            : null;

        var (text, problems) = WireGuardForm.ToConf(fields, stored);

        // When the form cannot be turned into text, its problems are returned directly and the
        // provider is not called.
        return text is null
            ? new VpnCheck(problems, Array.Empty<VpnIssue>(), null)
            : Provider(services).Check("check", text);
    }

    private static Task<object?> GenerateKeyAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        // The pair is disposed when the method returns, after both keys have been copied into
        // base64 strings; only the caller's name is logged.
        using var pair = services.GetRequiredService<IKeyPairGenerator>().Generate();
        LogKeyGenerated(Logger(services), context.Caller.Name);
        return Task.FromResult<object?>(new VpnKeyPairDto(pair.PrivateKey.ToBase64String(),
            pair.PublicKey.ToBase64String()));
    }

    private static async Task<object?> SaveAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<VpnSaveRequest>();
        RequireWireGuard(request.Type);

        string name = request.Name?.Trim() ?? string.Empty;
        // Rejects a name that is empty after trimming, longer than 64 characters, or holding any
        // control character such as a tab or newline.
        if (name.Length is 0 or > MaxNameLength || name.Any(char.IsControl))
        {
            throw new IpcInvalidRequestException("vpn.name-invalid");
        }
        if (request.IdleDisconnectSeconds is { } idle)
        {
            RequireSeconds(idle, 0);
        }

        // Targets are checked and deduplicated before the settings are read, so an unknown server
        // fails the request before anything is written.
        var targets = await RequireTargetsAsync(services, request.TargetIds, cancellationToken);
        var current = await LoadAsync(services, cancellationToken);
        var existing = request.Id is { } id
            ? current.Profiles.FirstOrDefault(p => p.Id == id)
                ?? throw new IpcInvalidRequestException("vpn.profile-unknown")
            : null;

        if (existing is not null && existing.Type != request.Type)
        {
            throw new IpcInvalidRequestException("vpn.type-cannot-change");
        }
        // Names must be unique ignoring case under the current culture; the profile being edited
        // is excluded, so resaving it under its own name passes.
        if (current.Profiles.Any(p => p.Id != existing?.Id
            && string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new IpcInvalidRequestException("vpn.name-taken");
        }

        // Editing keeps the id, which also fixes the secret purpose and the tunnel name tied to
        // this profile.
        var profileId = existing?.Id ?? Guid.NewGuid();

        // The internal tunnel name is chosen once and kept: the display name may change without
        // rebuilding the tunnel.
        string tunnelName = existing?.TunnelName
            ?? TunnelIdGenerator.Generate(name,
                candidate => current.Profiles.Any(p =>
                    string.Equals(p.TunnelName, candidate, StringComparison.OrdinalIgnoreCase)));

        // Without new fields, the current secret and summary are carried over unchanged.
        Guid? secretId = existing?.SecretId;
        var summary = existing?.Summary;

        if (request.WireGuard is { } fields)
        {
            // The stored text of an existing profile fills empty form fields, which lets the web
            // resend a form without the private key.
            string? stored = existing is null ? null : await StoredTextAsync(services, current, existing.Id, cancellationToken);
            var (text, problems) = WireGuardForm.ToConf(fields, stored);

            // The tunnel name is passed to the provider check instead of "check", so the check
            // runs under the name the tunnel will use.
            var check = text is null
                ? new VpnCheck(problems, Array.Empty<VpnIssue>(), null)
                : Provider(services).Check(tunnelName, text);

            if (!check.Succeeded)
            {
                // The first error decides the message: code C with key K gives
                // "vpn.configuration-invalid:C:K", and without a key just
                // "vpn.configuration-invalid:C".
                throw new IpcInvalidRequestException(
                    "vpn.configuration-invalid:" + check.Errors[0].Code
                    + (check.Errors[0].Key is { } cmp ? ":" + cmp : string.Empty));
            }

            // Passing the existing secret id lets the store update the same entry; the returned id
            // is kept on the profile.
            secretId = await services.GetRequiredService<ISecretStore>()
                .SaveAsync(secretId, VpnConnectionManager.SecretPurpose(profileId), text!, cancellationToken);
            summary = check.Summary;
        }
        else if (existing is null)
        {
            // Adding without a configuration is impossible.
            throw new IpcInvalidRequestException("vpn.fields-required");
        }

        var now = services.GetRequiredService<TimeProvider>().GetUtcNow();
        var profile = new VpnProfile
        {
            Id = profileId,
            Name = name,
            Type = request.Type,
            TunnelName = tunnelName,
            Origin = existing?.Origin ?? request.Origin,
            SecretId = secretId,
            IdleDisconnectSeconds = request.IdleDisconnectSeconds,
            TargetIds = targets,
            Summary = summary,
            CreatedAt = existing?.CreatedAt ?? now,
            UpdatedAt = now
        };

        // The change is built from the record the store passes in, not from the copy read earlier,
        // and targets taken by this profile are removed from every other profile.
        await services.GetRequiredService<IServiceSettingsStore>().UpdateAsync<VpnSettings>(
            "vpn",
            stored =>
            {
                var settings = stored ?? new VpnSettings();
                // A server reached through this profile is taken off every other one.
                var profiles = settings.Profiles.Where(p => p.Id != profileId)
                    .Select(p => p with { TargetIds = p.TargetIds.Where(t => !targets.Contains(t)).ToList() })
                    .ToList();
                // The index comes from the list before filtering, so an edited profile keeps its
                // place: saving B in [A, B, C] gives at 1, [A, C] becomes [A, B, C]; a new profile
                // has index -1 and is appended.
                int at = settings.Profiles.ToList().FindIndex(p => p.Id == profileId);
                profiles.Insert(at < 0 ? profiles.Count : at, profile);
                return Task.FromResult(settings with { Profiles = profiles });
            }, cancellationToken);

        // A changed configuration must not keep the running session: the next backup connects
        // with the new one.
        if (request.WireGuard is not null)
        {
            // Only a new configuration closes the session, and only if no one is using it.
            await services.GetRequiredService<VpnConnectionManager>().CloseIfUnusedAsync(profileId, "configuration changed");
        }

        LogSaved(Logger(services), context.Caller.Name, name, existing is null ? "added" : "changed",
            request.WireGuard is null ? "kept" : "new", targets.Count);

        // The saved profile is returned as built; its configuration text is not part of it.
        return profile;
    }

    private static async Task<object?> RemoveAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<VpnIdRequest>();

        var settings = await LoadAsync(services, cancellationToken);
        var profile = settings.Profiles.FirstOrDefault(p => p.Id == request.Id)
            ?? throw new IpcInvalidRequestException("vpn.profile-unknown");

        // Closing comes first: if the session is still in use, "vpn.in-use" is thrown and neither
        // the settings nor the secret are touched.
        if (!await services.GetRequiredService<VpnConnectionManager>().CloseIfUnusedAsync(request.Id, "removed"))
        {
            throw new IpcInvalidRequestException("vpn.in-use");
        }

        await services.GetRequiredService<IServiceSettingsStore>().UpdateAsync<VpnSettings>(
            "vpn",
            stored =>
            {
                // Works on the record passed in, treating a missing section as empty, so removing
                // from empty settings writes an empty profile list.
                var settings = (stored ?? new VpnSettings()) with
                {
                    Profiles = (stored?.Profiles ?? Array.Empty<VpnProfile>()).Where(p => p.Id != request.Id).ToList()
                };
                return Task.FromResult(settings);
            }, cancellationToken);

        // The secret is deleted only after the profile is gone from the settings.
        if (profile.SecretId is { } secretId)
        {
            await services.GetRequiredService<ISecretStore>()
                .DeleteAsync(secretId, VpnConnectionManager.SecretPurpose(request.Id), cancellationToken);
        }

        // The count is the number of servers this profile reached; those servers are no longer
        // listed on any profile.
        LogRemoved(Logger(services), context.Caller.Name, profile.Name, profile.TargetIds.Count);
        return null;
    }

    private static async Task<object?> TestAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<VpnIdRequest>();
        var manager = services.GetRequiredService<VpnConnectionManager>();

        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The time is taken right after acquisition, so it measures connecting only, not the
            // closing that follows.
            var handle = await manager.AcquireAsync(request.Id, "test: " + context.Caller.Name, cancellationToken);
            double seconds = watch.Elapsed.TotalSeconds;
            await handle.DisposeAsync();
            // Releasing the handle and then closing if unused ends the tunnel the test opened,
            // unless something else holds it.
            await manager.CloseIfUnusedAsync(request.Id, "end of test");

            // Rounded to one decimal: 2.46 seconds is reported as 2.5.
            return new VpnTestResult(true, null, Math.Round(seconds, 1));
        }
        catch (VpnException ex)
        {
            return new VpnTestResult(false, ex.Code ?? "vpn.start-failed", null);
        }
    }

    private static async Task<object?> SetTargetAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<VpnTargetRequest>();
        // Runs under Execute rather than Configure; the target is still checked against the target
        // store first.
        await RequireTargetsAsync(services, [request.TargetId], cancellationToken);

        var settings = await services.GetRequiredService<IServiceSettingsStore>().UpdateAsync<VpnSettings>(
            "vpn",
            stored =>
            {
                var settings = stored ?? new VpnSettings();

                if (request.ProfileId is { } profileId)
                {
                    // The profile is checked inside the update callback against the record being
                    // changed, not a copy read earlier.
                    if (settings.Profiles.All(p => p.Id != profileId))
                    {
                        throw new IpcInvalidRequestException("vpn.profile-unknown");
                    }

                    // The server uses at most one profile: moving it here takes it off the other.
                    return Task.FromResult(settings with
                    {
                        Profiles = settings.Profiles.Select(p => p with
                        {
                            TargetIds = p.Id == profileId
                                ? p.TargetIds.Where(t => t != request.TargetId).Append(request.TargetId).ToList()
                                : p.TargetIds.Where(t => t != request.TargetId).ToList()
                        }).ToList()
                    });
                }

                // Without a profile id the target is removed from every profile, so it is reached
                // directly.
                return Task.FromResult(settings with
                {
                    Profiles = settings.Profiles.Select(p => p with
                    {
                        TargetIds = p.TargetIds.Where(t => t != request.TargetId).ToList()
                    }).ToList()
                });
            }, cancellationToken);

        // Reads the record returned by the update: the name of the profile now holding the target,
        // or "direct".
        string access = settings.Profiles
            .FirstOrDefault(p => p.TargetIds.Contains(request.TargetId))?.Name ?? "direct";

        LogTargetSet(Logger(services), context.Caller.Name, request.TargetId, access);
        return await StateCoreAsync(services, cancellationToken);
    }

    /// <summary>The stored configuration of <paramref name="id"/>, used when the web leaves a field empty.</summary>
    private static async Task<string?> StoredTextAsync(
        IServiceProvider services, VpnSettings settings, Guid id, CancellationToken cancellationToken)
    {
        // A profile with no secret yields null, and ToConf then gets no stored text to fall back
        // on.
        var profile = settings.Profiles.FirstOrDefault(p => p.Id == id)
            ?? throw new IpcInvalidRequestException("vpn.profile-unknown");
        return profile.SecretId is { } secretId
            ? await services.GetRequiredService<ISecretStore>()
                .ReadAsync(secretId, VpnConnectionManager.SecretPurpose(id), cancellationToken)
            : null;
    }

    /// <summary>
    /// Every reached server must be a registered <see cref="BackupTarget"/>: a profile may only
    /// point at the few machines that store the data (integrity first).
    /// </summary>
    private static async Task<IReadOnlyList<Guid>> RequireTargetsAsync(
        IServiceProvider services, IReadOnlyList<Guid> targetIds, CancellationToken cancellationToken)
    {
        // A null list is treated as empty; duplicates are dropped and first-seen order is kept, so
        // [a, b, a] yields [a, b].
        var distinct = (targetIds ?? Array.Empty<Guid>()).Distinct().ToList();
        var targets = services.GetRequiredService<ITargetStore>();

        foreach (var id in distinct)
        {
            // Each id is looked up one by one; the first unknown one stops the whole request.
            if (await targets.GetAsync(id, cancellationToken) is null)
            {
                throw new IpcInvalidRequestException("vpn.target-unknown");
            }
        }

        return distinct;
    }

    /// <summary>Only the direct provider exists today; the API is a vendor sidecar to build.</summary>
    private static void RequireWireGuard(string type)
    {
        // Two outcomes are kept apart: a type that is not known at all, and a known type other
        // than "wireguard" (exact, case-sensitive match).
        if (!VpnTypes.IsKnown(type))
        {
            throw new IpcInvalidRequestException("vpn.type-unknown");
        }
        if (type != "wireguard")
        {
            throw new IpcInvalidRequestException("vpn.type-unavailable");
        }
    }

    private static void RequireSeconds(int seconds, int minimum)
    {
        // Both bounds are inclusive: with minimum 1, values 1 to 3600 pass and 0 fails.
        if (seconds < minimum || seconds > 3600)
        {
            throw new IpcInvalidRequestException("vpn.delay-invalid");
        }
    }

    private static IVpnProvider Provider(IServiceProvider services)
        => services.GetServices<IVpnProvider>().First(p => p.Type == "wireguard");

    private static ILogger Logger(IServiceProvider services)
        => services.GetRequiredService<ILoggerFactory>().CreateLogger("GalbeRa.Backup.Modules.Vpn");

    /// <summary>
    /// These methods are generated from the LoggerMessage attribute; placeholders bind to
    /// parameters by name, so their order in the message may differ from the signature.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "VPN settings saved by {Caller}: API {Api}, delay {Idle} s, wait {Timeout} s.")]
    private static partial void LogSettingsSaved(ILogger logger, string caller, string api, int idle, int timeout);

    [LoggerMessage(Level = LogLevel.Information, Message = "VPN key pair created by {Caller}.")]
    private static partial void LogKeyGenerated(ILogger logger, string caller);

    [LoggerMessage(Level = LogLevel.Information, Message = "VPN {Name} {Change} by {Caller} (configuration {Configuration}, {Targets} servers).")]
    private static partial void LogSaved(ILogger logger, string caller, string name, string change, string configuration, int targets);

    [LoggerMessage(Level = LogLevel.Information, Message = "VPN {Name} removed by {Caller} ({Targets} servers now reached directly).")]
    private static partial void LogRemoved(ILogger logger, string caller, string name, int targets);

    [LoggerMessage(Level = LogLevel.Information, Message = "Access of the backup server {Target} set by {Caller}: {Access}.")]
    private static partial void LogTargetSet(ILogger logger, string caller, Guid target, string access);
}
