using GalbeRa.Backup.Domain.Security;

namespace GalbeRa.Backup.Application.Ipc;

/// <summary>
/// Un handler par commande. Il reçoit le contexte déjà authentifié et déjà autorisé : il n'a pas à refaire de contrôle d'accès.
/// Le résultat est renvoyé tel quel ; <see langword="null"/> produit un succès sans charge utile.
/// </summary>
public interface IIpcCommandHandler
{
    /// <summary>Nom exposé par <see cref="IpcRequest.Command"/>, comparé sans tenir compte de la casse.</summary>
    string Command { get; }

    /// <summary>Permission exigée de l'appelant.</summary>
    Permission RequiredPermission { get; }

    /// <summary>
    /// Exécute la commande. Une exception connue du produit ressortit telle quelle ; toute autre est masquée.
    /// </summary>
    Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken);
}
