using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalbeRa.Backup.Modules.PbsGateway;

/// <summary>
/// Persistable guard state, saved and loaded by an <see cref="IGatewayGuardStore"/>.
/// </summary>
public sealed record GatewayGuardState
{
    public GatewayGuardState(DateTimeOffset? BlockedUntil, IReadOnlyList<string> RejectedTokens)
    {
        this.BlockedUntil = BlockedUntil;
        this.RejectedTokens = RejectedTokens;
    }

    /// <summary>The end of the block after a connection refused by authentication.</summary>
    public DateTimeOffset? BlockedUntil { get; init; }

    /// <summary>Fingerprints of the <em>rejected</em> tokens (never of an
    /// accepted token).</summary>
    public IReadOnlyList<string> RejectedTokens { get; init; }

    public static readonly GatewayGuardState Empty = new(null, []);
}

/// <summary>
/// In-memory store; it starts without state.
/// </summary>
public sealed class MemoryGatewayGuardStore : IGatewayGuardStore
{
    GatewayGuardState _state;

    public GatewayGuardState Load() => _state;

    public void Save(GatewayGuardState state) => _state = state;
}

/// <summary>
/// Guard of the client: it refuses requests while a block is running and for
/// tokens already rejected, without calling the gateway. Its state lives in
/// the store it is given.
/// </summary>
internal sealed class GatewayGuard
{
    const int MaxRejectedTokens = 32;

    readonly IGatewayGuardStore _store;
    readonly TimeProvider _time;
    readonly Lock _lock = new();

    public GatewayGuard(IGatewayGuardStore store, TimeProvider time)
    {
        _store = store;
        _time = time;
    }

    public void ThrowIfRefused(GatewayToken token)
    {
        lock (_lock)
        {
            // The store may return null, as the memory store does before its first save; that
            // reads as the empty state.
            var state = _store.Load() ?? GatewayGuardState.Empty;
            // The comparison is strict, so at exactly the end time the block is over. The block is
            // checked first, so it applies even to a null token.
            if (state.BlockedUntil is { } until && until > _time.GetUtcNow())
                throw new GatewayException(GatewayFailure.Blocked, null, null, until);
            if (token is not null && state.RejectedTokens.Contains(token.Fingerprint, StringComparer.Ordinal))
                throw new GatewayException(GatewayFailure.AuthenticationRejected, null, null);
        }
    }

    public void Rejected(GatewayToken token)
    {
        lock (_lock)
        {
            var state = _store.Load() ?? GatewayGuardState.Empty;
            // Dropping this fingerprint first moves a repeated rejection to the end instead of
            // duplicating it. The last 31 plus the new one cap the list at 32, and the oldest is
            // dropped first.
            var tokens = state.RejectedTokens.Where(t => t != token.Fingerprint).TakeLast(MaxRejectedTokens - 1).ToList();
            tokens.Add(token.Fingerprint);
            _store.Save(state with { RejectedTokens = tokens });
        }
    }

    public DateTimeOffset Blocked()
    {
        lock (_lock)
        {
            // Each call restarts a full block from now and overwrites any earlier end.
            var until = _time.GetUtcNow() + GatewayOptions.BlockDuration;
            var state = _store.Load() ?? GatewayGuardState.Empty;
            _store.Save(state with { BlockedUntil = until });
            return until;
        }
    }

    public void Clear(GatewayToken token)
    {
        lock (_lock)
        {
            var state = _store.Load() ?? GatewayGuardState.Empty;
            // Only this token is forgotten; a running block stays.
            _store.Save(state with { RejectedTokens = [.. state.RejectedTokens.Where(t => t != token.Fingerprint)] });
        }
    }

    public bool IsRejected(GatewayToken token)
    {
        lock (_lock)
            return (_store.Load() ?? GatewayGuardState.Empty).RejectedTokens.Contains(token.Fingerprint, StringComparer.Ordinal);
    }
}
