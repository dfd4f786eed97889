/*
 * Immutable records carry target settings, target saves with an optional secret, and key lock,
 * unlock and state data.
 */
using System;

namespace GalbeRa.Backup.Modules.Pbs.Contracts;

/// <summary>
/// HasSecret tells whether a secret exists without carrying its value.
/// </summary>
public sealed record PbsTargetDto(
    Guid Id,
    string Name,
    string Host,
    int Port,
    string Datastore,
    string Namespace,
    string AuthMethod,
    string? UserId,
    string? TokenName,
    string? Fingerprint,
    bool HasSecret);

public sealed record PbsTargetSaveRequest(
    PbsTargetDto Target,
    string? Secret)
{
    /// <summary>
    /// Prints only Target, so Secret never appears in the record's text form.
    /// </summary>
    public override string ToString() => $"PbsTargetSaveRequest {{ Target = {Target} }}";
}

public sealed record KeyLockRequest(Guid JobId);

public sealed record KeyUnlockRequest(Guid JobId, string Passphrase)
{
    /// <summary>
    /// Omits Passphrase from the printed form; only JobId is shown.
    /// </summary>
    public override string ToString() => $"KeyUnlockRequest {{ JobId = {JobId} }}";
}

public sealed record KeyUnlockResult(
    bool Unlocked,
    int AttemptsLeft,
    DateTimeOffset? RetryAfterUtc,
    DateTimeOffset? UnlockedUntilUtc);

public sealed record KeyLockStateDto(
    bool Encrypted,
    bool Unlocked,
    string? KeyName,
    string? Fingerprint,
    DateTimeOffset? UnlockedUntilUtc,
    int AttemptsLeft,
    DateTimeOffset? RetryAfterUtc);
