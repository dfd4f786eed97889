using System.Collections.Generic;
using System.Linq;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// The set of encryption keys a run must reason about — what the repository
/// side needs before it can generate a new pack ("which key do packs get
/// sealed with right now"), pick a read key for a specific pack (any key in
/// <see cref="All"/>), or filter a snapshot listing (which backups were
/// encrypted with a key that was retired at the time).
/// <para>
/// Keys are addressed by a stable identifier (a <see cref="System.Guid"/>, "kid")
/// the pack metadata records inside its own encrypted envelope — not by a
/// content hash of the key itself. A content hash would need the key in
/// hand to compute and so could never be read out of a pack's envelope.
/// </para>
/// </summary>
/// <remarks>
/// Carries no key material itself — the key <c>Guid</c> values are stable
/// identifiers, not the 32-byte keys they point at (resolving an id to key
/// bytes is the caller's business).
/// </remarks>
/// <param name="Current">
/// The key currently used to seal new packs; <see langword="null"/> when
/// the store has never been bootstrapped (for example, an encrypted job
/// pointed at a repository only listed, never run).
/// </param>
/// <param name="Previous">
/// Every other key id the store knows about (rotated-off generations),
/// oldest-to-newest bootstrap order. Also used for decrypt/list even when
/// <paramref name="Current"/> is <see langword="null"/>.
/// </param>
/// <param name="Retired">
/// The key's retirement history: when each key was retired (and when
/// reinstated, if it was). Snapshot listing flags a snapshot taken while
/// one of its keys was retired as <c>YesButNotProtected</c>. Defaults to
/// <see langword="null"/> (no retirement history yet) so older call sites
/// keep compiling.
/// </param>
public sealed record JobKeys(System.Guid? Current, IReadOnlyList<System.Guid> Previous, IReadOnlyList<Domain.Jobs.RetiredKey>? Retired = null)
{
    /// <summary>
    /// No encryption keys at all: an encrypted job run with only an absent
    /// key store configured should find this — the run itself fails fast and
    /// names the missing bootstrap step instead.
    /// </summary>
    public static JobKeys None { get; } = new(null, [], null);

    /// <summary>
    /// The key currently used to seal new packs; <see langword="null"/> when
    /// the store has never been bootstrapped (for example, an encrypted job
    /// pointed at a repository only listed, never run).
    /// </summary>
    public System.Guid? Current { get; init; } = Current;

    /// <summary>
    /// Every other key id the store knows about (rotated-off generations),
    /// oldest-to-newest bootstrap order. Also used for decrypt/list even when
    /// <see cref="Current"/> is <see langword="null"/>.
    /// </summary>
    public IReadOnlyList<System.Guid> Previous { get; init; } = Previous;

    /// <summary>
    /// The key's retirement history: when each key was retired (and when
    /// reinstated, if it was). Snapshot listing flags a snapshot taken while
    /// one of its keys was retired as <c>YesButNotProtected</c>. Defaults to
    /// <see langword="null"/> (no retirement history yet) so older call sites
    /// keep compiling.
    /// </summary>
    public IReadOnlyList<Domain.Jobs.RetiredKey>? Retired { get; init; } = Retired;

    /// <summary>
    /// The subset of retired keys that still have cached bytes and can be
    /// reinstated; encrypted packs sealed by these keys remain readable.
    /// <see langword="null"/> unless set.
    /// </summary>
    public IReadOnlySet<System.Guid> Unlocked { get; init; }

    /// <summary>
    /// <see cref="Current"/> first (if set), then <see cref="Previous"/> with
    /// that key removed if it also appears there — the single list the rest
    /// of the system means by "all usable keys for decrypt/list".
    /// </summary>
    public IReadOnlyList<System.Guid> All
    {
        // Builds a new list on every read when Current is set; nothing is cached.
        get
        {
            // With no current key, Previous is returned unchanged, so None gives an empty list.
            if (Current is not { } current) return Previous;
            // Previous.Count + 1 covers the case where the current key is not already in Previous.
            var all = new List<System.Guid>(capacity: Previous.Count + 1) { current };
            // Only the current key is deduplicated. For example, Current = B and Previous = [A, B,
            // C] give [B, A, C].
            all.AddRange(Previous.Where(k => k != current));
            // Wrapped read-only so callers cannot cast the result back to List and change it.
            return new System.Collections.ObjectModel.ReadOnlyCollection<System.Guid>(all);
        }
    }

    /// <summary>
    /// True when <paramref name="snapshotTime"/> falls inside one of
    /// <paramref name="keyId"/>'s retirement periods: after it was retired and
    /// before it was reinstated (or with no reinstatement at all). A period
    /// never reinstated does not count while the key is <see cref="Current"/>.
    /// The caller (snapshot listing) treats a snapshot whose pack set includes
    /// any such key as <c>YesButNotProtected</c>.
    /// </summary>
    public bool IsRetiredAt(System.Guid keyId, System.DateTimeOffset snapshotTime)
    {
        // A null Retired means false. Both bounds are strict. For example, retired at 10:00 and
        // reinstated at 12:00 flags 11:00 but not 10:00 or 12:00. An open period on the current
        // key is skipped.
        return Retired is { } retired && retired.Any(period =>
            period.KeyId == keyId
            && !(period.ReinstatedUtc is null && Current == keyId)
            && snapshotTime > period.RetiredUtc
            && (period.ReinstatedUtc is not { } reinstated || snapshotTime < reinstated));
    }

    /// <summary>
    /// Ids are printed in All order as 32 hex digits without hyphens; with no keys the result is an
    /// empty string.
    /// </summary>
    public override string ToString() => string.Join(",", All.Select(k => k.ToString("N")));
}
