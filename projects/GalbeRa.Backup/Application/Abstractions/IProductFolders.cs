namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>Où le produit conserve son propre état : chemins indépendants du compte qui exécute le service.</summary>
public interface IProductFolders
{
    /// <summary>Répertoire des données de service, déjà créé.</summary>
    string DataDirectory { get; }

    /// <summary>Répertoire des fichiers temporaires, déjà créé.</summary>
    string WorkDirectory { get; }
}
