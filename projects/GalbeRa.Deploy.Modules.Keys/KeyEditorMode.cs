namespace GalbeRa.Deploy.Modules.Keys;

/// <summary>
/// Action de l'éditeur : la même maquette sert à la création, à l'importation ou à
/// la gestion d'une clé de sécurité.
/// </summary>
public enum KeyEditorMode
{
    /// <summary>Création d'une paire de clés.</summary>
    Create,

    /// <summary>Importation d'un fichier de clé existant.</summary>
    Import,

    /// <summary>Clé de sécurité.</summary>
    SecurityKey
}
