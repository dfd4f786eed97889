using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Pbs.Crypto;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Pbs.Commands;

/// <summary>
/// The master key: one per service, shared by every target. Get is a non-change
/// and reads the stored setting. Set and Remove are config changes (Administer).
/// </summary>
internal static class MasterKeyCommands
{
    /// <summary>
    /// Each command gets its own singleton handler; the handler opens a fresh scope for every call.
    /// </summary>
    public static void Add(IServiceCollection services)
    {
        Register(services, "pbs.master-key.get", Permission.None, GetAsync);
        Register(services, "pbs.master-key.set", Permission.Administer, SetAsync);
        Register(services, "pbs.master-key.remove", Permission.Administer, RemoveAsync);
        // Brings the service's own copy back in line with the setting at startup.
        services.AddHostedService<ServiceKeyCopyCheck>();
    }

    /// <summary>
    /// Keeps the service's own copy of its key, for the recovery tool, in line
    /// with the master key setting: written set with the master key and removed
    /// with it, by both the master key commands and startup. Best-effort: a
    /// failure is logged, and the running service is unaffected.
    /// </summary>
    public static void SyncServiceKeyCopy(IServiceProvider services, MasterKeySettings? stored)
    {
        // With no recovery service, or a copy it cannot read, there is nothing to keep in line, so
        // nothing is written or removed.
        var copy = services.GetService<IServiceKeyRecovery>();
        if (copy is null || !copy.IsReadable)
        {
            return;
        }

        try
        {
            // A key counts as set only when both public key and fingerprint are non-empty. The
            // empty settings that RemoveAsync writes, and null, take the removal branch.
            if (stored is
                {
                    PublicKey.Length: > 0,
                    Fingerprint.Length: > 0,
                })
            {
                // The copy is rewritten only when its fingerprint differs or no copy exists, so a
                // restart with an unchanged key writes nothing.
                if (copy.MasterCopy()?.MasterFingerprint != stored.Fingerprint)
                {
                    // A malformed stored public key throws FormatException here, which the handler
                    // below logs.
                    copy.WriteMasterCopy(Convert.FromBase64String(stored.PublicKey), stored.Fingerprint!);
                    Logger(services)?.LogWarning(
                        "Copy of the key of the service encrypted for the master key {Fingerprint} written",
                        stored.Fingerprint);
                }
            }
            else if (copy.MasterCopy() is not null)
            {
                // Removal runs only when a copy exists, so an already-absent copy logs nothing.
                copy.RemoveMasterCopy();
                Logger(services)?.LogWarning(
                    "Copy of the key of the service for the master key removed (no master key)");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or FormatException)
        {
            // Only these exception types are swallowed; any other propagates to the command or to
            // startup.
            Logger(services)?.LogError(exception,
                "Copy of the key of the service for the master key could not be updated; the recovery code stays the way back");
        }
    }

    private static void Register(
        IServiceCollection services,
        string command,
        Permission permission,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
        => services.AddSingleton<IIpcCommandHandler>(sp =>
            new PbsCommand(command, permission, sp.GetRequiredService<IServiceScopeFactory>(), run));

    private static async Task<object?> GetAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
        => (await services.GetRequiredService<IServiceSettingsStore>()
            .ReadAsync<MasterKeySettings>("master-key", cancellationToken))
            .ToDto();

    private static async Task<object?> SetAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<MasterKeySetRequest>();
        var (raw, keySize) = MasterKey.ParsePublicKey(request.PublicKeyPem);
        // Stored as the key, not the PEM, so the service can later reconstruct
        // exactly the RSA key the client wrapped against, regardless of the PEM
        // dialect that was given here.
        var stored = new MasterKeySettings
        {
            PublicKey = Convert.ToBase64String(raw),
            Fingerprint = MasterKey.Fingerprint(raw),
            KeySize = keySize,
            SetUtc = services.GetRequiredService<TimeProvider>().GetUtcNow(),
            SetBy = context.Caller.Name,
        };
        // The setting is written before the copy is synced, so a failed sync leaves the new master
        // key in place and only logs.
        await services.GetRequiredService<IServiceSettingsStore>()
            .WriteAsync("master-key", stored, cancellationToken);
        Logger(services)?.LogWarning(
            "Master key {Fingerprint} set by {Caller}", stored.Fingerprint, context.Caller.Name);
        SyncServiceKeyCopy(services, stored);
        return stored.ToDto();
    }

    private static async Task<object?> RemoveAsync(
        IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        // Removal stores empty settings rather than deleting the entry; a later Get or startup
        // check reads them as no master key.
        await services.GetRequiredService<IServiceSettingsStore>()
            .WriteAsync("master-key", new MasterKeySettings(), cancellationToken);
        Logger(services)?.LogWarning("Master key removed by {Caller}", context.Caller.Name);
        SyncServiceKeyCopy(services, null);
        return null;
    }

    /// <summary>
    /// Logging is optional: every call site uses ?. so a missing ILoggerFactory just skips the log.
    /// </summary>
    private static ILogger? Logger(IServiceProvider services)
        => services.GetService<ILoggerFactory>()?.CreateLogger(typeof(MasterKeyCommands));

    /// <summary>
    /// At startup, brings the service's own copy of its key in line with the
    /// master key setting: the copy is what lets the recovery tool bring the
    /// service up. It follows the setting in both directions -- written with
    /// the master key, removed without it.
    /// </summary>
    private sealed class ServiceKeyCopyCheck : IHostedService
    {
        private readonly IServiceScopeFactory scopes;

        public ServiceKeyCopyCheck(IServiceScopeFactory scopes)
            => this.scopes = scopes;

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Without a readable copy there is nothing to keep in line: skip outright.
            await using var scope = scopes.CreateAsyncScope();
            // The same check runs in SyncServiceKeyCopy; repeating it here skips the settings read
            // when there is no readable copy.
            var copy = scope.ServiceProvider.GetService<IServiceKeyRecovery>();
            if (copy is null || !copy.IsReadable)
            {
                return;
            }

            var stored = await scope.ServiceProvider
                .GetRequiredService<IServiceSettingsStore>()
                .ReadAsync<MasterKeySettings>("master-key", cancellationToken);
            MasterKeyCommands.SyncServiceKeyCopy(scope.ServiceProvider, stored);
        }

        /// <summary>
        /// Nothing is held between start and stop.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
