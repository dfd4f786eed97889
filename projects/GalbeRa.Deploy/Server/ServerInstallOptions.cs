using GalbeRa.Deploy.Ssh;

namespace GalbeRa.Deploy.Server;

/// <summary>Ce que <see cref="ServerInstaller"/> installe, et où.</summary>
public sealed record ServerInstallOptions
{
    /// <summary>Nom associé au jeton sur le serveur.</summary>
    public required string Holder { get; init; }

    /// <summary>Crée un nouveau jeton même si ce poste en a déjà un.</summary>
    public bool NewToken { get; init; }

    /// <summary>ModSecurity désactivé pour /api/ seulement.</summary>
    public bool DisableModSecurityForApi { get; init; }

    /// <summary>Compte root (ou avec sudo) à utiliser au lieu du sudo limité de deploy.</summary>
    public string? AdminAccount { get; init; }

    /// <summary>Clé SSH du compte d'administration.</summary>
    public string? AdminKey { get; init; }

    /// <summary>Adresse du site, contrôlée après l'installation.</summary>
    public string BaseAddress { get; init; } = "https://logiciels.example";

    /// <summary>Le compte deploy du serveur.</summary>
    public string Server { get; init; } = "deploy@install.hub.example";

    /// <summary>La clé du compte deploy.</summary>
    public string? Key { get; init; } = OpenSsh.DefaultKey;
}

/// <summary>
/// Où en est une installation par le compte deploy : <see cref="RootCommand"/> est la commande à exécuter
/// en root quand le script installé manque ou diffère ; null si l'installation est faite.
/// </summary>
public sealed record ServerInstallStep(string? RootCommand);
