/*
 * Keeps, per caller SID, in-memory unlock expiry times for keys and a count of wrong passwords per
 * job, all behind one lock. Unlock stamps each given key with now plus JobKeyAccess.Lifetime and
 * clears that job's failures. Fail counts wrong passwords and, on reaching MaxAttempts, starts a
 * pause. Reads compare against the injected TimeProvider, so expired entries stay stored but read
 * as locked.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeRa.Backup.Application.Security;

namespace GalbeRa.Backup.Modules.Pbs;

/// <summary>
/// Les clés déverrouillées, attachées au SID de l'appelant. Mémoire pure : un redémarrage des services
/// reverrouille tout, ce qui est le but d'un garde-fou pour secret professionnel.
/// </summary>
public sealed class KeyUnlocks : IKeyUnlocks
{
    /// <summary>Pause imposée après <see cref="MaxAttempts"/> mots de passe de clé provisoire faux de suite.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromMinutes(1);

    /// <summary>Nombre de mots de passe de clé provisoire faux tolérés avant la pause.</summary>
    public const int MaxAttempts = 5;

    private readonly Lock _lock = new();
    /// <summary>
    /// An entry counts as unlocked only while its expiry is strictly later than now.
    /// </summary>
    private readonly Dictionary<(string Sid, Guid KeyId), DateTimeOffset> _unlocked = [];
    /// <summary>
    /// PausedUntil is set only when a pause starts, and Failures is then reset to zero.
    /// </summary>
    private readonly Dictionary<(string Sid, Guid JobId), (int Failures, DateTimeOffset? PausedUntil)> _attempts = [];
    private TimeProvider _time;

    public KeyUnlocks(TimeProvider time) => _time = time;

    public IReadOnlySet<Guid> UnlockedKeys(string callerSid)
    {
        DateTimeOffset now = _time.GetUtcNow();
        // Scans every entry, so it compares SIDs case-insensitively instead of looking up a
        // normalized key.
        using (_lock.EnterScope()) return _unlocked.Where(u => Same(u.Key.Sid, callerSid) && u.Value > now).Select(u => u.Key.KeyId).ToHashSet();
    }

    public bool IsUnlocked(string callerSid, Guid keyId) => ExpiresAt(callerSid, keyId) is not null;

    public DateTimeOffset? ExpiresAt(string callerSid, Guid keyId)
    {
        using (_lock.EnterScope()) return _unlocked.TryGetValue((Normalize(callerSid), keyId), out DateTimeOffset expires) && expires > _time.GetUtcNow() ? expires : null;
    }

    public DateTimeOffset? PausedUntil(string callerSid, Guid jobId)
    {
        using (_lock.EnterScope())
        {
            // During a pause, AttemptsLeft returns MaxAttempts because Failures was reset to zero,
            // so it is this method that signals the pause.
            return _attempts.TryGetValue((Normalize(callerSid), jobId), out (int, DateTimeOffset?) attempt) && attempt.Item2 is { } paused && paused > _time.GetUtcNow() ? paused
                : null;
        }
    }

    public int AttemptsLeft(string callerSid, Guid jobId)
    {
        using (_lock.EnterScope()) return _attempts.TryGetValue((Normalize(callerSid), jobId), out (int Failures, DateTimeOffset? _) attempt) ? MaxAttempts - attempt.Failures : MaxAttempts;
    }

    public DateTimeOffset Unlock(string callerSid, Guid jobId, IEnumerable<Guid> keyIds)
    {
        ArgumentNullException.ThrowIfNull(keyIds);
        DateTimeOffset expires = _time.GetUtcNow() + JobKeyAccess.Lifetime;
        using (_lock.EnterScope())
        {
            // Writing again renews the expiry. An empty keyIds still clears the job's failures.
            foreach (Guid keyId in keyIds) _unlocked[(Normalize(callerSid), keyId)] = expires;
            _attempts.Remove((Normalize(callerSid), jobId));
        }

        return expires;
    }

    public (int AttemptsLeft, DateTimeOffset? PausedUntil) Fail(string callerSid, Guid jobId)
    {
        using (_lock.EnterScope())
        {
            (string, Guid) key = (Normalize(callerSid), jobId);
            // Fail does not check for an active pause. For example, with 4 stored failures this
            // gives 5, which returns (0, now + 1 minute); with 2 stored failures it gives 3,
            // leaving 2 attempts.
            int failures = (_attempts.TryGetValue(key, out (int, DateTimeOffset?) attempt) ? attempt.Item1 : 0) + 1;
            if (failures >= MaxAttempts)
            {
                DateTimeOffset until = _time.GetUtcNow() + Pause;
                _attempts[key] = (0, until);
                return (0, until);
            }

            _attempts[key] = (failures, null);
            return (MaxAttempts - failures, null);
        }
    }

    public void Forget(string callerSid)
    {
        using (_lock.EnterScope())
        {
            // ToList copies the keys first, because removing entries while enumerating Keys would
            // throw. Failure counts are kept.
            foreach ((string, Guid) key in _unlocked.Keys.Where(k => Same(k.Sid, callerSid)).ToList()) _unlocked.Remove(key);
        }
    }

    // Le SID ASCII est insensible à la casse : 'S-1…' et 's-1…' sont la même identité.
    private static string Normalize(string sid) => sid.ToUpperInvariant();

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
