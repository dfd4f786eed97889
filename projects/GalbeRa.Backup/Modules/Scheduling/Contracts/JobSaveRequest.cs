namespace GalbeRa.Backup.Modules.Scheduling.Contracts;

/// <summary>
/// Crée ou met à jour un travail planifié. Le mot de passe <see cref="NetworkPassword"/> n'apparaît
/// pas dans <see cref="ToString"/>.
/// </summary>
/// <param name="Job">Travail à enregistrer.</param>
/// <param name="NetworkPassword">Mot de passe de la ressource réseau à monter, ou <c>null</c>.</param>
public sealed record JobSaveRequest(JobDto Job, string? NetworkPassword = null)
{
    /// <summary>
    /// Replaces the default record ToString, which would print every positional property, so
    /// NetworkPassword stays out of logs and traces.
    /// </summary>
    public override string ToString() => $"JobSaveRequest {{ Job = {Job} }}";
}
