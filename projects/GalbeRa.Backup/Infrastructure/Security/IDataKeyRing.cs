using System.Diagnostics.CodeAnalysis;

namespace GalbeRa.Backup.Infrastructure.Security;

/// <summary>Les clés de données versionnées qui chiffrent les secrets ; l'identifiant ne contient pas de point.</summary>
public interface IDataKeyRing
{
    /// <summary>La clé qui chiffre les nouveaux secrets ; créée au premier appel.</summary>
    DataKey GetActive();

    /// <summary>Une clé par son identifiant, pour relire un secret chiffré avec elle.</summary>
    bool TryGet(string id, [MaybeNullWhen(false)] out DataKey key);
}

/// <summary>Une clé de données : identifiant et 32 octets.</summary>
public sealed record DataKey(string Id, byte[] Material);
