using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Domain.Jobs;

namespace GalbeRa.Backup.Application.Security;

/// <summary>Les clés qu'un appelant peut employer pour lire les sauvegardes d'une tâche.</summary>
public static class JobKeyAccess
{
    /// <summary>Durée d'un déverrouillage par mot de passe.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    /// <summary>Toutes les clés de la tâche, restreintes à celles que cet appelant a déverrouillées.</summary>
    public static JobKeys ForReading(BackupJob job, IKeyUnlocks unlocks, string callerSid)
    {
        // The unlocked keys are looked up per caller SID. The same job gives different results for
        // different callers, so don't share the result between callers.
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(unlocks);
        return new JobKeys(job.Options.EncryptionKeyId, job.Options.PreviousKeyIds, job.Options.RetiredKeys)
        {
            Unlocked = unlocks.UnlockedKeys(callerSid),
        };
    }
}
