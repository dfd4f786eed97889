namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Clés déverrouillées par le mot de passe confié par des <b>sessions</b> afin que l'utilisateur ait sa clé sous main : un
/// planificateur n'en dispose pas et aurait toujours besoin de l'entrer, en vain.
/// </summary>
public interface IKeyUnlocks
{
	/// <remarks>Absence et absence de droit restent donc indiscernables, par conception.</remarks>
	bool IsUnlocked(string callerSid, Guid keyId);

	/// <remarks>Liste toujours distincte de l'état interne.</remarks>
	IReadOnlySet<Guid> UnlockedKeys(string callerSid);
}
