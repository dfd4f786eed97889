using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain;
using GalbeRa.Backup.Modules.Vpn.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Vpn;

/// <summary>
/// Opens the VPNs and lets them close when nothing uses them.
/// </summary>
public sealed partial class VpnConnectionManager : ITargetNetworkAccess, IHostedService, IAsyncDisposable
{
    /// <summary>Delay between two reads of the VPN state while waiting for the handshake.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>Entries older than this are not shown: the service is not a monitoring center.</summary>
    private static readonly TimeSpan JournalWindow = TimeSpan.FromHours(24);

    /// <summary>Entries kept, so that the log cannot grow without bound.</summary>
    public const int MaxJournalEntries = 500;

    private readonly Dictionary<string, IVpnProvider> _providers;
    private readonly IServiceSettingsStore _settings;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;
    private readonly ILogger<VpnConnectionManager> _logger;

    private readonly Dictionary<Guid, Link> _links = [];
    private readonly LinkedList<VpnJournalEntry> _journal = [];
    private readonly Lock _journalGate = new();

    /// <summary>Locks <see cref="_links"/>; keeps the same instance for a given VPN so that it can be locked.</summary>
    private readonly Lock _linksGate = new();

    /// <summary>Builds the manager with the providers it has to answer to.</summary>
    /// <param name="providers">One provider for each type of VPN.</param>
    /// <param name="settings">The stored settings.</param>
    /// <param name="scopes">A scope for each read of the secret store which carries the configurations.</param>
    /// <param name="time">The clock.</param>
    /// <param name="logger">The logger.</param>
    public VpnConnectionManager(
        IEnumerable<IVpnProvider> providers,
        IServiceSettingsStore settings,
        IServiceScopeFactory scopes,
        TimeProvider time,
        ILogger<VpnConnectionManager> logger)
    {
        ArgumentNullException.ThrowIfNull(providers);
        // ToDictionary throws on a duplicate type, so each type has exactly one provider.
        _providers = providers.ToDictionary(provider => provider.Type, StringComparer.Ordinal);
        _settings = settings;
        _scopes = scopes;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Used as the purpose of a store for the configuration of a VPN.
    /// </summary>
    /// <param name="profileId">VPN whose configuration is considered.</param>
    /// <returns>The purpose used for its secret.</returns>
    public static string SecretPurpose(Guid profileId) => $"vpn:{profileId:D}";

    /// <summary>
    /// Keeps open, for the whole call, the VPN to use to reach a target.
    /// </summary>
    public async Task<IAsyncDisposable> OpenAsync(Guid targetId, string purpose, CancellationToken cancellationToken)
    {
        var settings = await ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
        // The first profile listing the target wins; the handlers keep a server on at most one
        // profile. An unbound target goes direct and holds nothing.
        var profile = settings.Profiles.FirstOrDefault(candidate => candidate.TargetIds.Contains(targetId));
        return profile is null
            ? DirectUse.Instance
            : await AcquireAsync(settings, profile, purpose, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps open, for the whole call, a chosen VPN.
    /// </summary>
    public async Task<IAsyncDisposable> AcquireAsync(Guid profileId, string purpose, CancellationToken cancellationToken)
    {
        var settings = await ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
        var profile = settings.Profiles.FirstOrDefault(candidate => candidate.Id == profileId)
            ?? throw new VpnException("vpn.profile-unknown", "The VPN is unknown.");
        return await AcquireAsync(settings, profile, purpose, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows which VPN is open and how many uses it has.
    /// </summary>
    public IReadOnlyList<VpnUseState> GetStates()
    {
        lock (_linksGate)
        {
            // This is a snapshot taken under the dictionary lock only. Up and Uses are read
            // without the link's gate, so they may be a moment stale.
            return _links
                .Select(pair => new VpnUseState(pair.Key, pair.Value.Up, pair.Value.Uses, pair.Value.ClosesAt))
                .ToList();
        }
    }

    /// <summary>
    /// Indicates whether a VPN is open.
    /// </summary>
    public bool IsInUse(Guid profileId)
    {
        lock (_linksGate)
        {
            return _links.TryGetValue(profileId, out var link) && link.Uses > 0;
        }
    }

    /// <summary>
    /// Closes a VPN which is no longer used, once its delay is elapsed.
    /// </summary>
    public async Task<bool> CloseIfUnusedAsync(Guid profileId, string purpose)
    {
        Link? link;
        lock (_linksGate)
        {
            // The lock covers only the lookup. The gate is awaited outside it because a lock
            // cannot be held across an await.
            _links.TryGetValue(profileId, out link);
        }

        if (link is null)
        {
            // A profile never opened has nothing up, so the caller may go on.
            return true;
        }

        // Not cancellable: once a close has started waiting, it is never dropped halfway.
        await link.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // False tells the caller that a run still holds the link.
            if (link.Uses > 0)
            {
                return false;
            }

            // The planned close is taken back so CloseLaterAsync cannot close the link a second
            // time.
            link.CancelPendingClose();
            if (link.Up)
            {
                await CloseAsync(link, purpose).ConfigureAwait(false);
            }

            return true;
        }
        finally
        {
            link.Gate.Release();
        }
    }

    /// <summary>
    /// Returns the operations performed on the VPNs, most recent first, over the last 24 hours.
    /// </summary>
    public IReadOnlyList<VpnJournalEntry> GetJournal()
    {
        var since = _time.GetUtcNow() - JournalWindow;
        lock (_journalGate)
        {
            // Record trims only when an entry is added, so the 24-hour window is applied again
            // here. Reverse puts the most recent first.
            return _journal.Where(entry => entry.At >= since).Reverse().ToList();
        }
    }

    /// <summary>
    /// Removes the tunnels of the VPNs whose use was left up by a previous run.
    /// </summary>
    /// <param name="cancellationToken">Stops the start.</param>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        VpnSettings settings;
        try
        {
            settings = await ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogStartCheckFailed(_logger, exception);
            // Start goes on with empty settings: leftovers are still closed, but each is journaled
            // by tunnel name with an empty id.
            settings = new VpnSettings();
        }

        foreach (var provider in _providers.Values)
        {
            // A failing provider is logged and does not stop the others from closing their
            // leftovers.
            try
            {
                foreach (var tunnelName in await provider.CloseLeftoversAsync(cancellationToken).ConfigureAwait(false))
                {
                    var profile = settings.Profiles.FirstOrDefault(candidate => candidate.TunnelName == tunnelName);
                    Record(
                        profile?.Id ?? Guid.Empty,
                        profile?.Name ?? tunnelName,
                        VpnJournalKind.LeftoverClosed,
                        purpose: null,
                        code: null);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogStartCheckFailed(_logger, exception);
            }
        }
    }

    /// <summary>
    /// Closes the remaining delays: an open VPN at the end of a service is not kept up without reason.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        List<Link> links;
        lock (_linksGate)
        {
            // The links are copied under the lock, and their gates are awaited outside it.
            links = [.. _links.Values];
        }

        foreach (var link in links)
        {
            await link.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                link.CancelPendingClose();
                // The link is closed even if uses remain; Uses is left as it is.
                if (link.Up)
                {
                    await CloseAsync(link, "service stop").ConfigureAwait(false);
                }
            }
            finally
            {
                link.Gate.Release();
            }
        }
    }

    /// <summary>
    /// Closes the remaining delays and releases the locks.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        lock (_linksGate)
        {
            foreach (var link in _links.Values)
            {
                link.Gate.Dispose();
            }

            _links.Clear();
        }
    }

    /// <summary>
    /// Counts one more use of the VPN and opens it if it is not.
    /// </summary>
    /// <remarks>
    /// The count is taken only once the VPN is up: a use which fails to start does not block the closing.
    /// </remarks>
    private async Task<IAsyncDisposable> AcquireAsync(
        VpnSettings settings,
        VpnProfile profile,
        string purpose,
        CancellationToken cancellationToken)
    {
        // The type is checked before a Link is created, so an unavailable type never gets an
        // entry.
        if (!_providers.TryGetValue(profile.Type, out var provider))
        {
            Record(profile.Id, profile.Name, VpnJournalKind.Failed, purpose, "vpn.type-unavailable");
            throw new VpnException("vpn.type-unavailable", "This type of VPN is not available in this version.");
        }

        var link = GetLink(profile.Id);
        // Cancellation while waiting for the gate leaves the count and the link untouched.
        await link.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Two uses at the same time: the second one keeps the VPN which is opening rather than
            // compete with the first. The close whose delay has not issued yet is also taken back: the
            // VPN is in use again, its delay belongs to the run which is starting.
            link.CancelPendingClose();
            // The settings are refreshed on each use; ReleaseAsync takes the global idle delay
            // from them.
            link.Settings = settings;
            if (link.Up)
            {
                Record(profile.Id, profile.Name, VpnJournalKind.Reused, purpose, null);
            }
            else
            {
                await ConnectAsync(link, provider, settings, profile, purpose, cancellationToken).ConfigureAwait(false);
            }

            // The count grows only after a successful connect; a throwing ConnectAsync skips it.
            link.Uses++;
            return new VpnUse(this, link);
        }
        finally
        {
            link.Gate.Release();
        }
    }

    /// <summary>
    /// Opens the VPN and waits for its handshake.
    /// </summary>
    private async Task ConnectAsync(
        Link link,
        IVpnProvider provider,
        VpnSettings settings,
        VpnProfile profile,
        string purpose,
        CancellationToken cancellationToken)
    {
        Record(profile.Id, profile.Name, VpnJournalKind.Connecting, purpose, null);
        await using var scope = _scopes.CreateAsyncScope();
        // The scope lives until the method ends and exists only for this one read of the secret
        // store.
        var configuration = profile.SecretId is { } secretId
            ? await scope.ServiceProvider.GetRequiredService<ISecretStore>().ReadAsync(secretId, SecretPurpose(profile.Id), cancellationToken).ConfigureAwait(false)
            : null;
        if (string.IsNullOrEmpty(configuration))
        {
            Record(profile.Id, profile.Name, VpnJournalKind.Failed, purpose, "vpn.configuration-missing");
            throw new VpnException("vpn.configuration-missing", "The configuration of the VPN cannot be read.");
        }

        // Provider and profile are set before connecting so a partly started link can be
        // disconnected in the catch.
        link.Provider = provider;
        link.Profile = profile;
        try
        {
            await provider.ConnectAsync(profile, configuration, cancellationToken).ConfigureAwait(false);
            // Up is set before the handshake wait so that a timeout or failure after this point
            // closes the link.
            link.Up = true;

            // The same bounds the handlers enforce (1 to 3600 s) are applied again for values
            // stored by other means.
            var timeout = TimeSpan.FromSeconds(Math.Clamp(settings.ConnectTimeoutSeconds, 1, 3600));
            if (!await WaitForHandshakeAsync(provider, profile, timeout, cancellationToken).ConfigureAwait(false))
            {
                // The VPN is up but the server did not answer: the network will not be right either.
                throw new VpnException("vpn.not-connected", "VPN not connected: the server did not answer in time.");
            }
        }
        catch (Exception exception)
        {
            var code = (exception as VpnException)?.Code ?? "vpn.start-failed";
            Record(profile.Id, profile.Name, VpnJournalKind.Failed, purpose, code);
            LogConnectFailed(_logger, profile.Name, code, exception);

            // A handshake which never arrives must not leave the VPN open, which the run will not know.
            if (link.Up || exception is OperationCanceledException)
            {
                await CloseQuietlyAsync(link).ConfigureAwait(false);
            }

            throw;
        }

        Record(profile.Id, profile.Name, VpnJournalKind.Connected, purpose, null);
        LogConnected(_logger, profile.Name, purpose);
    }

    /// <summary>
    /// Waits until the VPN answers which server it reached.
    /// </summary>
    private async Task<bool> WaitForHandshakeAsync(
        IVpnProvider provider,
        VpnProfile profile,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var deadline = _time.GetUtcNow() + timeout;
        while (true)
        {
            var status = await provider.GetStatusAsync(profile, cancellationToken).ConfigureAwait(false);
            // Up alone is not enough: a handshake proves the server answered.
            if (status.State == VpnLinkState.Up && status.LatestHandshake is not null)
            {
                return true;
            }

            // Absent or Faulted give up at once. Down and Changing keep polling until the
            // deadline, and at least one read always happens.
            if (status.State is VpnLinkState.Absent or VpnLinkState.Faulted || _time.GetUtcNow() >= deadline)
            {
                return false;
            }

            // The delay uses the injected clock. With a 30 s wait that is about 60 reads at 500
            // ms.
            await Task.Delay(PollInterval, _time, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Withdraws a use, and either closes the VPN right away or plans its closing.
    /// </summary>
    private async ValueTask ReleaseAsync(Link link)
    {
        await link.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // The floor of 0 keeps the count from going negative.
            link.Uses = Math.Max(0, link.Uses - 1);
            if (link.Uses > 0 || !link.Up)
            {
                return;
            }

            // The profile's delay wins, then the global one, then 120 s, clamped to 0 to 3600.
            // Example: no profile value and a global 300 gives 300 s.
            var delay = Math.Clamp(link.Profile?.IdleDisconnectSeconds ?? link.Settings?.IdleDisconnectSeconds ?? 120, 0, 3600);
            if (delay == 0)
            {
                await CloseAsync(link, purpose: null).ConfigureAwait(false);
                return;
            }

            // The close waits: a run which starts again or which is still copying is enough to keep the
            // VPN up, without anyone having to know when the single use is over.
            var pending = new CancellationTokenSource();
            link.PendingClose = pending;
            link.ClosesAt = _time.GetUtcNow().AddSeconds(delay);
            // This is not awaited. The task waits on the same gate before closing, so it never
            // overlaps another change.
            _ = CloseLaterAsync(link, pending, TimeSpan.FromSeconds(delay));
        }
        finally
        {
            link.Gate.Release();
        }
    }

    /// <summary>
    /// Closes the VPN once nothing has taken it back during its delay.
    /// </summary>
    private async Task CloseLaterAsync(Link link, CancellationTokenSource pending, TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay, _time, pending.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        await link.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // The source changes as soon as a delay is cancelled and another planned: only the one which
            // is still attached to the VPN may close it.
            if (!ReferenceEquals(link.PendingClose, pending) || link.Uses > 0 || !link.Up)
            {
                return;
            }

            // PendingClose and ClosesAt are cleared before the close.
            link.CancelPendingClose();
            await CloseAsync(link, purpose: null).ConfigureAwait(false);
        }
        finally
        {
            link.Gate.Release();
        }
    }

    /// <summary>
    /// Closes a VPN the manager considers open: what has opened never stays up on its own.
    /// </summary>
    private async Task CloseAsync(Link link, string? purpose)
    {
        // A link that never connected has no provider or profile and nothing to disconnect.
        if (link.Provider is null || link.Profile is null)
        {
            return;
        }

        try
        {
            // Not cancellable, so a close during shutdown still reaches the provider. A failure is
            // only logged.
            await link.Provider.DisconnectAsync(link.Profile, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LogDisconnectFailed(_logger, link.Profile.Name, exception);
        }

        // The link is marked down even when disconnecting failed; the next start's leftover sweep
        // closes it.
        link.Up = false;
        link.ClosesAt = null;
        Record(link.Profile.Id, link.Profile.Name, VpnJournalKind.Disconnected, purpose, null);
        LogDisconnected(_logger, link.Profile.Name);
    }

    /// <summary>
    /// Closes the VPN without leaving the error which closed it.
    /// </summary>
    private async Task CloseQuietlyAsync(Link link)
    {
        if (link.Provider is not null && link.Profile is not null)
        {
            try
            {
                await link.Provider.DisconnectAsync(link.Profile, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LogDisconnectFailed(_logger, link.Profile.Name, exception);
            }
        }

        // No journal entry is written here; the failure was already recorded by the caller.
        link.Up = false;
    }

    /// <summary>
    /// Returns the state of a VPN, creating it if it is not known yet.
    /// </summary>
    private Link GetLink(Guid profileId)
    {
        lock (_linksGate)
        {
            // The same Link instance is returned for an id, so every caller waits on the same
            // gate.
            if (!_links.TryGetValue(profileId, out var link))
            {
                link = new Link();
                _links.Add(profileId, link);
            }

            return link;
        }
    }

    /// <summary>
    /// Reads the stored settings, or the defaults.
    /// </summary>
    private async Task<VpnSettings> ReadSettingsAsync(CancellationToken cancellationToken)
        => await _settings.ReadAsync<VpnSettings>("vpn", cancellationToken).ConfigureAwait(false)
           ?? new VpnSettings();

    /// <summary>
    /// Adds an entry to the journal, which does not keep going beyond a day or the size limit.
    /// </summary>
    private void Record(Guid profileId, string profileName, VpnJournalKind kind, string? purpose, string? code)
    {
        var entry = new VpnJournalEntry(_time.GetUtcNow(), profileId, profileName, kind, purpose, code);
        // The cutoff is taken from the new entry's time, not from a second clock read.
        var cutoff = entry.At - JournalWindow;
        lock (_journalGate)
        {
            _journal.AddLast(entry);
            // The oldest entries are dropped first, either past the 500 limit or older than 24 h.
            // The 501st entry pushes out the oldest one.
            while (_journal.First is { } first && (_journal.Count > MaxJournalEntries || first.Value.At < cutoff))
            {
                _journal.RemoveFirst();
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "VPN {Name} connected for {Purpose}.")]
    private static partial void LogConnected(ILogger logger, string name, string purpose);

    [LoggerMessage(Level = LogLevel.Information, Message = "VPN {Name} disconnected.")]
    private static partial void LogDisconnected(ILogger logger, string name);

    [LoggerMessage(Level = LogLevel.Warning, Message = "VPN {Name} could not be connected ({Code}).")]
    private static partial void LogConnectFailed(ILogger logger, string name, string code, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "VPN {Name} could not be disconnected; the next start of the service closes it.")]
    private static partial void LogDisconnectFailed(ILogger logger, string name, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The VPN left up by a previous run could not be checked.")]
    private static partial void LogStartCheckFailed(ILogger logger, Exception exception);

    /// <summary>The state of one VPN: its provider, its uses and its pending close.</summary>
    private sealed class Link
    {
        /// <summary>Serializes changes on the VPN.</summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);

        /// <summary>The provider which manages the VPN.</summary>
        public IVpnProvider? Provider { get; set; }

        /// <summary>The VPN.</summary>
        public VpnProfile? Profile { get; set; }

        /// <summary>The settings read at the last use of the VPN.</summary>
        public VpnSettings? Settings { get; set; }

        /// <summary>Whether the VPN is open.</summary>
        public bool Up { get; set; }

        /// <summary>The uses which block its closing.</summary>
        public int Uses { get; set; }

        /// <summary>The close delay being counted down, or null.</summary>
        public CancellationTokenSource? PendingClose { get; set; }

        /// <summary>When the close will issue, or null.</summary>
        public DateTimeOffset? ClosesAt { get; set; }

        /// <summary>Cancels the close delay being counted down, if there is one.</summary>
        public void CancelPendingClose()
        {
            if (PendingClose is not null)
            {
                // The token is cancelled before disposal so the waiting CloseLaterAsync wakes. It
                // is then nulled so a second call does nothing.
                PendingClose.Cancel();
                PendingClose.Dispose();
                PendingClose = null;
            }

            ClosesAt = null;
        }
    }

    /// <summary>Withdraws one use of the VPN once; calling it again does nothing.</summary>
    private sealed class VpnUse(VpnConnectionManager owner, Link link) : IAsyncDisposable
    {
        /// <summary>1 once the use has been withdrawn.</summary>
        private int _released;

        /// <summary>Withdraws the use: the VPN can close once it is the last one.</summary>
        public ValueTask DisposeAsync()
            => Interlocked.Exchange(ref _released, 1) == 0
                ? owner.ReleaseAsync(link)
                : ValueTask.CompletedTask;
    }

    /// <summary>A use which cannot block anything: the target is bound to no VPN.</summary>
    private sealed class DirectUse : IAsyncDisposable
    {
        /// <summary>The single instance: it holds nothing.</summary>
        public static DirectUse Instance { get; } = new();

        /// <summary>Does nothing.</summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
