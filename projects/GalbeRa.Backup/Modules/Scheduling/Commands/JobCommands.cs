/*
 * Registers seven IPC commands that list, save, delete, start and cancel backup jobs, list past
 * runs, and preview schedules. Each handler receives a service provider, pulls the stores and the
 * runner it needs from it, and answers with DTOs built by the two ToDto overloads. Saving goes
 * through Validate, which turns a JobDto into a BackupJob or throws IpcInvalidRequestException
 * through Require. SaveAsync then checks the result against stored state, carries the backup
 * identity forward, records key rotations through RotateKeys and settles the network password
 * before it writes and audits the job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GalbeRa.Backup.Application;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Jobs;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Scheduling.Commands;

/// <summary>
/// IPC commands that manage backup jobs and their runs. Invalid requests are
/// refused with an error code.
/// </summary>
internal static class JobCommands
{
    /// <summary>
    /// Read-only commands need ViewJobs, edits and deletes need ManageJobs, and starting or
    /// cancelling a run needs RunJobs; each call adds one singleton handler for that command name.
    /// </summary>
    public static void Add(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        Register(services, "scheduling.jobs.list", Permission.ViewJobs, ListAsync);
        Register(services, "scheduling.jobs.save", Permission.ManageJobs, SaveAsync);
        Register(services, "scheduling.jobs.delete", Permission.ManageJobs, DeleteAsync);
        Register(services, "scheduling.jobs.run", Permission.RunJobs, RunAsync);
        Register(services, "scheduling.jobs.cancel", Permission.RunJobs, CancelAsync);
        Register(services, "scheduling.runs.list", Permission.ViewJobs, ListRunsAsync);
        // Dry-run preview of a CalendarEvent — pure computation, no side effects.
        Register(services, "scheduling.schedule.preview", Permission.ViewJobs, PreviewAsync);
    }

    // ---- mapping ------------------------------------------------------------

    public static RunDto ToDto(JobRun run, string jobName, string? currentItem = null)
    {
        // currentItem is filled only by the list handlers, and only for a run the runner reports
        // as in progress; RunAsync leaves it null.
        ArgumentNullException.ThrowIfNull(run);
        return new RunDto(run.Id, run.JobId, jobName, run.StartedBy, run.StartedUtc, run.EndedUtc,
            run.State.ToString(), run.BytesRead, run.BytesUploaded, run.Snapshot, run.Message,
            currentItem);
    }

    /// <summary>
    /// Window times are written as invariant HH:mm, or as empty strings when there is no window,
    /// which is the same form Validate parses back. The network secret leaves only as a flag saying
    /// whether one is stored, never as its id.
    /// </summary>
    public static JobDto ToDto(BackupJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        var options = job.Options;
        return new JobDto(job.Id, job.Name, job.BackupId, job.SourceKind.ToString(), job.Sources, job.Exclusions,
            job.TargetId, job.Schedule,
            new RetentionDto(job.Retention.KeepLast, job.Retention.KeepHourly, job.Retention.KeepDaily,
                job.Retention.KeepWeekly, job.Retention.KeepMonthly, job.Retention.KeepYearly),
            new JobOptionsDto(options.Mode.ToString(), options.Snapshot.ToString(), options.Encryption.ToString(),
                options.EncryptionKeyId, options.RateLimitBytesPerSecond,
                options.AllowedWindow?.Start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                options.AllowedWindow?.End.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                options.NetworkUser, options.NetworkSecretId is not null, options.ServerManagedRetention),
            job.IsEnabled);
    }

    // ---- validation ---------------------------------------------------------

    /// <summary>
    /// Hyper-V source accepts <c>hyperv:&lt;vmGuid&gt;</c>; SQL uses
    /// <c>sql:&lt;Instance&gt;/&lt;Database&gt;</c>; AD uses the fixed
    /// <c>ad:ntds</c> source identifier.
    /// </summary>
    public static bool IsApplicationSource(string source)
    {
        // Length and control characters are checked before any pattern runs. The sql pattern is
        // case-sensitive, so "SQL:..." fails, while the hyperv and ad prefixes ignore case. For
        // example, "sql:MSSQL_01/Sales" passes: the instance allows 1 to 16 letters, digits, _ or
        // $, and the database allows 1 to 128 characters other than / \ : * ? " < > |.
        if (source.Length > 300 || source.Any(char.IsControl)) return false;
        if (Regex.IsMatch(source, @"^sql:[A-Za-z0-9_$]{1,16}/[^/\\:*?""<>|]{1,128}$"))
            return true;
        // source[7..] is the text after the seven-character "hyperv:" prefix, and it must parse as
        // a Guid.
        if (source.StartsWith("hyperv:", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(source[7..], out _))
            return true;
        return string.Equals(source, "ad:ntds", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Converts and validates a job; refuses it outright if anything is off.</summary>
    public static BackupJob Validate(JobDto dto)
    {
        // Require throws on the first failed check, so a caller learns only one error code per
        // request, in the order of the checks below.
        ArgumentNullException.ThrowIfNull(dto);

        // The length limit applies to the trimmed name, which is also the form that is stored.
        Require(!string.IsNullOrWhiteSpace(dto.Name) && dto.Name.Trim().Length <= 128,
            "scheduling.job.name-required");
        // Enum.TryParse without the ignoreCase flag matches names case-sensitively.
        Require(Enum.TryParse(dto.SourceKind, out BackupSourceKind sourceKind),
            "scheduling.job.option-invalid");

        // Blank entries are dropped, the rest trimmed, and case-insensitive duplicates reduced to
        // their first occurrence, so [" C:\Data ", "c:\data", ""] becomes ["C:\Data"].
        var sources = (dto.Sources ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        Require(sources.Count > 0, "scheduling.job.sources-required");
        // File sources accept a local path or a UNC share; DrivesBitmap counts
        // local volumes only and leaves network shares alone.
        var sourcesOk = sourceKind switch
        {
            BackupSourceKind.Files =>
                sources.All(s => IsLocalPath(s) || NetworkPaths.IsNetworkPath(s)),
            BackupSourceKind.Applications => sources.All(IsApplicationSource),
            _ => sources.All(IsLocalPath),
        };
        // Any source kind other than Files and Applications accepts only local paths.
        Require(sourcesOk, "scheduling.job.source-invalid");
        // DrivesBitmap sources must each be a bare volume root of exactly three characters, such
        // as "D:\"; "D:\Data" is refused.
        Require(sourceKind != BackupSourceKind.DrivesBitmap
                || sources.All(static s => s.Length == 3 && char.IsAsciiLetter(s[0])
                                           && s[1] == ':' && s[2] == '\\'),
            "scheduling.job.source-invalid");

        Require(dto.TargetId != Guid.Empty, "scheduling.job.target-missing");

        // An empty schedule is allowed and skips parsing; anything else must parse as a
        // CalendarEvent.
        var schedule = (dto.Schedule ?? string.Empty).Trim();
        Require(schedule.Length == 0 || CalendarEvent.TryParse(schedule, out _),
            "scheduling.job.schedule-invalid");

        // A missing retention block counts as all six limits unset.
        var retention = dto.Retention ?? new RetentionDto(null, null, null, null, null, null);
        var keeps = new[] { retention.KeepLast, retention.KeepHourly, retention.KeepDaily,
            retention.KeepWeekly, retention.KeepMonthly, retention.KeepYearly };
        // Each limit must be unset or between 0 and 10,000; a zero later becomes null through
        // NullIfZero.
        Require(keeps.All(static k => k is null or >= 0 and <= 10_000), "scheduling.job.retention-invalid");

        // Unlike the other blocks, options are mandatory, and missing options throw option-invalid
        // right away.
        var options = dto.Options ?? throw new IpcInvalidRequestException("scheduling.job.option-invalid");
        Require(Enum.TryParse(options.Mode, out BackupMode mode), "scheduling.job.option-invalid");
        Require(Enum.TryParse(options.Snapshot, out SnapshotMode snapshot),
            "scheduling.job.option-invalid");
        Require(Enum.TryParse(options.Encryption, out EncryptionMode encryption),
            "scheduling.job.option-invalid");
        // Any mode other than None needs a non-empty key id, yet the built job keeps that id only
        // for Client mode.
        Require(encryption == EncryptionMode.None
                || options.EncryptionKeyId is { } keyId && keyId != Guid.Empty,
            "scheduling.job.key-required");
        // A SystemImage job is accepted only with Client encryption.
        Require(sourceKind != BackupSourceKind.SystemImage || encryption == EncryptionMode.Client,
            "scheduling.job.encryption-required");
        // Zero or negative rate limits are refused; null is left as is.
        Require(options.RateLimitBytesPerSecond is null or > 0, "scheduling.job.rate-limit-invalid");

        // Network identity: a domain account restricted to the job's UNC sources.
        var networkUser = string.IsNullOrWhiteSpace(options.NetworkUser) ? null : options.NetworkUser.Trim();
        // A network user must be a valid account name, and at least one source must be a UNC path
        // for it to apply to.
        Require(networkUser is null
                || (NetworkPaths.IsAccountName(networkUser) && sources.Any(NetworkPaths.IsNetworkPath)),
            "scheduling.job.network-user-invalid");

        TimeWindow? window = null;
        // Giving either end of the window means both ends are required.
        if (!string.IsNullOrWhiteSpace(options.WindowStart) || !string.IsNullOrWhiteSpace(options.WindowEnd))
        {
            // Parsing is exact HH:mm in the invariant culture, so "07:30" is accepted; trailing
            // text or seconds fail.
            var startValid = TimeOnly.TryParseExact(options.WindowStart?.Trim(), "HH:mm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var start);
            var endValid = TimeOnly.TryParseExact(options.WindowEnd?.Trim(), "HH:mm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var end);
            // Equal start and end are refused. A start later than the end, such as 22:00 to 06:00,
            // is not refused here.
            Require(startValid && endValid && start != end, "scheduling.job.window-invalid");
            window = new TimeWindow(start, end);
        }

        // An empty id gets a fresh Guid, so the job is created as new. BackupId, NetworkSecretId,
        // PreviousKeyIds and RetiredKeys are not set here; SaveAsync fills them in.
        return new BackupJob
        {
            Id = dto.Id == Guid.Empty ? Guid.NewGuid() : dto.Id,
            Name = dto.Name.Trim(),
            SourceKind = sourceKind,
            Sources = sources,
            Exclusions = (dto.Exclusions ?? [])
                .Where(static e => !string.IsNullOrWhiteSpace(e))
                .Select(static e => e.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            TargetId = dto.TargetId,
            Schedule = schedule,
            Retention = new RetentionPolicy
            {
                KeepLast = NullIfZero(retention.KeepLast),
                KeepHourly = NullIfZero(retention.KeepHourly),
                KeepDaily = NullIfZero(retention.KeepDaily),
                KeepWeekly = NullIfZero(retention.KeepWeekly),
                KeepMonthly = NullIfZero(retention.KeepMonthly),
                KeepYearly = NullIfZero(retention.KeepYearly),
            },
            Options = new JobOptions
            {
                Mode = mode,
                Snapshot = snapshot,
                Encryption = encryption,
                EncryptionKeyId = encryption == EncryptionMode.Client ? options.EncryptionKeyId : null,
                ServerManagedRetention = options.ServerManagedRetention,
                RateLimitBytesPerSecond = options.RateLimitBytesPerSecond,
                AllowedWindow = window,
                NetworkUser = networkUser,
            },
            IsEnabled = dto.IsEnabled,
        };
    }

    /// <summary>
    /// A fresh snapshot identity for a job that has never had one, as lower-case hex.
    /// </summary>
    public static string NewBackupId()
    {
        // The result is 64 lower-case hex characters: 32 random bytes, of which the first six are
        // then overwritten by the clock.
        var buffer = new byte[32];
        RandomNumberGenerator.Fill(buffer);
        // The timestamp keeps a lexicographic order, which matches the creation one.
        var millis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The low 48 bits of the Unix milliseconds are stored big-endian in bytes 0 to 5. At i = 0
        // the lowest byte goes to buffer[5], and at i = 5 bits 40 to 47 go to buffer[0]. So a
        // value of 0x0102030405 makes the string start with "000102030405".
        for (var i = 0; i < 6; i++)
            buffer[5 - i] = (byte)(millis >> (8 * i));
        return Convert.ToHexStringLower(buffer);
    }

    /// <summary>
    /// A path is accepted if it is a drive-letter path such as "C:\Data", which must also be fully
    /// qualified on Windows, or, off Windows only, a path starting with '/'. In both cases it must
    /// contain no invalid path characters. "C:Data" fails the third-character test.
    /// </summary>
    private static bool IsLocalPath(string path)
        => (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':'
           && path[2] == '\\' && (!OperatingSystem.IsWindows() || Path.IsPathFullyQualified(path))
           || !OperatingSystem.IsWindows() && path.StartsWith('/'))
           && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;

    /// <summary>
    /// Zero and null both map to null, and positive values pass through; negatives never arrive
    /// because Validate refuses them.
    /// </summary>
    private static int? NullIfZero(int? value) => value is > 0 ? value : null;

    /// <summary>
    /// The factory resolves IServiceScopeFactory from the root provider and hands it, together with
    /// the handler delegate, to SchedulingCommand.
    /// </summary>
    private static void Register(
        Microsoft.Extensions.DependencyInjection.IServiceCollection services, string command,
        Permission permission,
        Func<System.IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
    {
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IIpcCommandHandler>(services, sp =>
            new SchedulingCommand(
                command, permission,
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IServiceScopeFactory>(sp), run));
    }

    private static void Require(bool condition, string errorCode)
    {
        if (!condition) throw new IpcInvalidRequestException(errorCode);
    }

    // ---- Handlers -----------------------------------------------------------

    private static async Task<object?> ListAsync(
        System.IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        // For each job, an in-progress run from the runner takes precedence. Otherwise the store's
        // last run is used, so the store is queried only for jobs that are idle.
        var jobs = await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IJobStore>(services).ListAsync(cancellationToken);
        var runs = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IRunStore>(services);
        var runner = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<JobRunner>(services);
        var scheduler = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<JobScheduler>(services);
        var result = new List<JobSummaryDto>();
        foreach (var job in jobs)
        {
            // item is the runner's current item, and it is passed on only together with the live
            // run.
            var current = runner.Current(job.Id, out var item);
            var last = current ?? await runs.LastAsync(job.Id, cancellationToken);
            result.Add(new JobSummaryDto(
                ToDto(job),
                last is null ? null : ToDto(last, job.Name, item),
                current is not null,
                scheduler.NextRun(job)));
        }
        return result;
    }

    private static async Task<object?> SaveAsync(
        System.IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        // Validation runs before any store lookups, so malformed input is refused without touching
        // storage.
        var request = context.Read<JobSaveRequest>();
        var job = Validate(request.Job);
        var store = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IJobStore>(services);
        var all = await store.ListAsync(cancellationToken);
        var existing = all.FirstOrDefault(j => j.Id == job.Id);
        // Names must be unique ignoring case, but the job's own id is excluded, so saving a job
        // under its existing name is allowed.
        Require(!all.Any(j => j.Id != job.Id
                              && string.Equals(j.Name, job.Name, StringComparison.OrdinalIgnoreCase)),
            "scheduling.job.name-taken");
        Require(await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ITargetStore>(services).GetAsync(job.TargetId, cancellationToken)
                is not null, "scheduling.job.target-missing");
        // Saving fails when no registered source provider handles the job's kind.
        Require(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetServices<IBackupSourceProvider>(services).Any(
                p => p.Kind == job.SourceKind), "scheduling.job.kind-unavailable");
        // An existing job that uses Client encryption cannot be edited to a different mode.
        Require(existing is null || existing.Options.Encryption != EncryptionMode.Client
                || job.Options.Encryption == EncryptionMode.Client,
            "scheduling.job.encryption-required");

        // A kept key id must resolve in the key store and be usable. A key that exists but is not
        // usable gives key-not-exported.
        if (job.Options.EncryptionKeyId is { } keyId)
        {
            var key = await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IEncryptionKeyStore>(services).GetAsync(keyId, cancellationToken);
            Require(key is not null, "scheduling.job.key-required");
            Require(key!.IsUsable, "scheduling.job.key-not-exported");
        }

        // Only existing jobs are checked, because a job being created cannot be running yet.
        Require(existing is null
                || !Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<JobRunner>(services).IsRunning(job.Id),
            "scheduling.job.running");

        // The snapshot identity is the link to previously stored data: it is
        // kept across edits, and a fresh one is minted when the job has none yet.
        job.BackupId = !string.IsNullOrEmpty(existing?.BackupId)
            ? existing!.BackupId
            : NewBackupId();

        // When the key changes, the replaced one is kept among the previous keys
        // and its retirement is recorded.
        var previousKeys = (existing?.Options.PreviousKeyIds ?? []).ToList();
        // RotateKeys runs only when an existing job's key id changes. It adds to previousKeys in
        // place and returns the new retired list.
        var retiredKeys = (existing?.Options.RetiredKeys ?? []).ToList();
        if (existing is not null && existing.Options.EncryptionKeyId != job.Options.EncryptionKeyId)
            retiredKeys = RotateKeys(retiredKeys, previousKeys, existing.Options.EncryptionKeyId,
                job.Options.EncryptionKeyId, Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<TimeProvider>(services).GetUtcNow());

        // The password is kept in the secret store; the job record holds only its id.
        var fields = context.Read<JobSaveRequest>();
        var secrets = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ISecretStore>(services);
        // The secret purpose is derived from the job id, and both save and delete pass the same
        // purpose for that job's password.
        var purpose = NetworkPaths.SecretPurpose(job.Id);
        Guid? networkSecret = null;
        // The password rides with a new account only; an edit that leaves the
        // account and its servers alone keeps what is already protected.
        var accountUnchanged = existing is not null
            && existing.Options.NetworkUser == job.Options.NetworkUser
            && NetworkPaths.Servers(existing.Sources).SetEquals(NetworkPaths.Servers(job.Sources));
        // Without a network user, any stored password is deleted. A supplied password, at most 512
        // characters, is saved under the existing secret id when there is one. With no password
        // supplied, the old secret is kept only if the user and the set of servers are unchanged.
        // For example, moving the sources from \\a\x to \\b\y under the same user without a
        // password leaves networkSecret null, and the request fails below.
        if (job.Options.NetworkUser is null)
        {
            if (existing?.Options.NetworkSecretId is { } obsolete)
                await secrets.DeleteAsync(obsolete, purpose, cancellationToken);
        }
        else if (!string.IsNullOrEmpty(fields.NetworkPassword))
        {
            Require(fields.NetworkPassword.Length <= 512, "scheduling.job.network-password-invalid");
            networkSecret = await secrets.SaveAsync(
                existing?.Options.NetworkSecretId, purpose,
                fields.NetworkPassword, cancellationToken);
        }
        else if (accountUnchanged)
        {
            networkSecret = existing!.Options.NetworkSecretId;
        }
        Require(job.Options.NetworkUser is null || networkSecret is not null,
            "scheduling.job.network-password-required");
        // The options record is copied with the key history and secret id added, since Validate
        // left them empty.
        job.Options = job.Options with
        {
            PreviousKeyIds = previousKeys,
            RetiredKeys = retiredKeys,
            NetworkSecretId = networkSecret,
        };

        await store.SaveAsync(job, cancellationToken);
        // The audit line is written only after the store save has completed.
        Audit(services, context, existing is null ? "created" : "updated", job.Name);
        return ToDto(job);
    }

    /// <summary>
    /// Records a key rotation: the former key joins the previous keys and, unless
    /// it already has an open retirement period, starts one. A key that is brought
    /// back closes its own open period.
    /// </summary>
    internal static List<RetiredKey> RotateKeys(
        IReadOnlyList<RetiredKey> retired, List<Guid> previous, Guid? former, Guid? next, DateTimeOffset now)
    {
        // An unchanged key returns a copy of the list and leaves previous untouched.
        if (former == next) return retired.ToList();

        // A key that comes back closes its own open period; the others stay as
        // they are.
        var retiredKeys = retired
            .Select(period => period.KeyId == next && period.ReinstatedUtc is null
                ? period with { ReinstatedUtc = now }
                : period)
            .ToList();

        // A null former key, such as a job that had no key before, only closes the returning key's
        // period.
        if (former is { } oldKey)
        {
            if (!previous.Contains(oldKey)) previous.Add(oldKey);
            // A second open period is never added for the same key, so repeated rotations away
            // from a key keep one open entry.
            if (!retiredKeys.Any(period => period.KeyId == oldKey && period.ReinstatedUtc is null))
                retiredKeys.Add(new RetiredKey(oldKey, now, null));
        }

        return retiredKeys;
    }

    private static void Audit(System.IServiceProvider services, IpcCommandContext context, string action, string name)
    {
        // Auditing is optional: without a registered ILoggerFactory nothing is logged and the
        // handler still succeeds.
        var loggerFactory = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<ILoggerFactory>(services);
        if (loggerFactory is null) return;
        var logger = loggerFactory.CreateLogger("GalbeRa.Backup.Jobs");
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "Job {Name} {Action} by {Caller}",
            name, action, context.Caller.Name);
    }

    private static async Task<object?> DeleteAsync(
        System.IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<JobIdRequest>();
        // Deleting is refused while the job has a run in progress.
        Require(!Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<JobRunner>(services).IsRunning(request.Id),
            "scheduling.job.running");
        var store = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IJobStore>(services);
        // The stored password goes with the job.
        var job = await store.GetAsync(request.Id, cancellationToken);
        // The stored password is removed before the job record. An unknown id still reaches
        // store.DeleteAsync and is audited by its id string.
        if (job?.Options.NetworkSecretId is { } secret)
            await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ISecretStore>(services).DeleteAsync(
                secret, NetworkPaths.SecretPurpose(request.Id), cancellationToken);
        await store.DeleteAsync(request.Id, cancellationToken);
        Audit(services, context, "deleted", job?.Name ?? request.Id.ToString());
        return null;
    }

    private static async Task<object?> RunAsync(
        System.IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<JobIdRequest>();
        // An unknown job id is refused before the runner is asked to start anything.
        var job = await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IJobStore>(services).GetAsync(request.Id, cancellationToken)
                  ?? throw new IpcInvalidRequestException("scheduling.job.unknown");
        var run = await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<JobRunner>(services).StartAsync(
            request.Id, context.Caller.Name, cancellationToken);
        // A freshly started run has no current item to report.
        return ToDto(run, job.Name);
    }

    private static Task<object?> CancelAsync(
        System.IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<JobIdRequest>();
        // Cancel returns false when there is nothing to cancel, which becomes not-running;
        // "scheduling.run.cancelled" is the message code handed to the runner.
        Require(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<JobRunner>(services).Cancel(
            request.Id, "scheduling.run.cancelled"), "scheduling.job.not-running");
        return Task.FromResult<object?>(null);
    }

    private static async Task<object?> ListRunsAsync(
        System.IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        // A request with no payload uses a null job id and 200 entries, and a limit of zero or
        // less also falls back to 200.
        var request = context.Payload is null
            ? new RunListRequest(null, 200)
            : context.Read<RunListRequest>();
        var jobs = await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IJobStore>(services).ListAsync(cancellationToken);
        // Runs whose job no longer exists get an empty job name.
        var names = jobs.ToDictionary(static j => j.Id, static j => j.Name);
        var history = await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IRunStore>(services).ListAsync(
            request.JobId, request.Limit <= 0 ? 200 : request.Limit, cancellationToken);
        var runner = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<JobRunner>(services);
        var result = new List<RunDto>();
        foreach (var run in history)
        {
            var current = runner.Current(run.JobId, out var item);
            // When a history entry is the job's live run, the runner's copy replaces the stored
            // one, so progress values and the current item are current.
            var effective = current?.Id == run.Id ? current : run;
            result.Add(ToDto(effective, names.GetValueOrDefault(effective.JobId, string.Empty),
                current?.Id == run.Id ? item : null));
        }
        return result;
    }

    /// <summary>Runs a CalendarEvent forward from now: purely computational, no side effects.</summary>
    private static Task<object?> PreviewAsync(
        System.IServiceProvider services, IpcCommandContext context, CancellationToken cancellationToken)
    {
        var request = context.Read<SchedulePreviewRequest>();
        var time = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<TimeProvider>(services);
        // An unparsable schedule is answered with a false flag and an empty list rather than an
        // error code.
        if (!CalendarEvent.TryParse(request.Schedule, out var parsed))
            return Task.FromResult<object?>(new SchedulePreviewResult(false, []));
        // The count is clamped to 1 to 20, so 0 yields one occurrence and 50 yields twenty,
        // computed from the provider's current UTC time and local time zone.
        var next = parsed!.Next(time.GetUtcNow(), time.LocalTimeZone, Math.Clamp(request.Count, 1, 20));
        return Task.FromResult<object?>(new SchedulePreviewResult(true, next));
    }
}
