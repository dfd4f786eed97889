/*
 * Records when a key id was retired and, optionally, when it was reinstated.
 */
namespace GalbeRa.Backup.Domain.Jobs;

public sealed record RetiredKey(
    Guid KeyId,
    DateTimeOffset RetiredUtc,
    DateTimeOffset? ReinstatedUtc = null);
