using GalbeRa.Backup.Contracts;

namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Secours de la clé du service, assuré entièrement dans le runtime : l'UI ne se voit remettre qu'un code à recopier,
/// jamais la clé elle-même, et ne peut pas en refaçonner le fichier.
/// </summary>
public interface IServiceKeyRecovery
{
    /// <summary>La clé en place est-elle intelligible ?</summary>
    bool IsReadable { get; }

    /// <summary>
    /// Faux tant que l'opérateur n'a pas confirmé avoir conservé le code : seul ce code permet de reprendre la main
    /// sur un autre runtime, de sorte qu'un arrêt intempestif tant que la clé est encore masquée y est perdu sans
    /// recours.
    /// </summary>
    bool RecoveryPending { get; }

    /// <summary>Code à conserver. Encodage stable : on le montre tel quel à l'utilisateur, qui le recopie ailleurs.</summary>
    string RecoveryCode();

    /// <summary>L'utilisateur a enregistré le code : l'épinglage DPAPI local peut être retiré.</summary>
    void ConfirmRecoverySaved();

    /// <summary>En-tête à placer sur chaque sauvegarde du produit, quelle qu'en soit la nature.</summary>
    ServiceKeyMasterCopy? MasterCopy();

    /// <summary>Appelé juste après la création de la clé : l'en-tête porte ce fichier, permettant d'y reprendre la main sans le code.</summary>
    void WriteMasterCopy(byte[] subjectPublicKeyInfo, string fingerprint);

    /// <summary>Appelé à la destruction de la clé : un en-tête qui la viserait encore ne servirait plus à rien.</summary>
    void RemoveMasterCopy();

    /// <summary>
    /// Remplace la clé par un matériel de même encodage arrivé spontanément, p. ex. dans une sauvegarde
    /// accompagnée de son en-tête. Contrairement à la prise en main par le code, aucune racine ne saurait
    /// que c'est vraiment elle qu'il faut adopter : on s'assure donc au moins de la lisibilité.
    /// </summary>
    bool TryInstall(byte[] key);
}
