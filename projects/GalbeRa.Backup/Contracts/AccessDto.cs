namespace GalbeRa.Backup.Contracts;

/// <summary>
/// Résultat du sondage des accès à l'application, fonction de son état actuel.
/// </summary>
/// <param name="Administrators">Groupes accordant le rôle Administrateur, avec leur portée.</param>
/// <param name="Operators">Groupes accordant le rôle Opérateur, avec leur portée.</param>
public sealed record AccessInfoDto(
    IReadOnlyList<AccessGroupDto> Administrators,
    IReadOnlyList<AccessGroupDto> Operators);

/// <summary>
/// Un groupe autorisé à utiliser l'application, avec la portée qui lui est accordée.
/// </summary>
public sealed record AccessGroupDto(string Sid, string Name, string Scope);

/// <summary>
/// Demande de modification des accès à l'application.
/// </summary>
/// <param name="Role">
/// Administrateur pour modifier le rôle d'administration, Operateur pour celui d'opérateur.
/// </param>
/// <param name="Group">Nom du groupe Active Directory concerné.</param>
public sealed record AccessChangeRequest(string Role, string Group);
