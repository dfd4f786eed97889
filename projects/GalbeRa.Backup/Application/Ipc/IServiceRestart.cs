namespace GalbeRa.Backup.Application.Ipc;

/// <summary>
/// Relance du service. Déclaré côté application, réalisé dans l'hôte : il s'agit de planifier, pas d'agir, puisque le
/// service tombe lui-même au cours de l'opération et qu'il faut encore répondre à l'appelant avant de disparaître.
/// </summary>
public interface IServiceRestart
{
    /// <summary>Redémarre le service. Ne bloque pas et ne lève pas d'exception : l'échec s'observe autrement.</summary>
    void Restart();
}
