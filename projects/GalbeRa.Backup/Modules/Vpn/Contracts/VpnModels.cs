using System;
using System.Collections.Generic;

namespace GalbeRa.Backup.Modules.Vpn.Contracts;

/// <summary>Résultat d'un test de connexion VPN (requête « vpn.check »).</summary>
public sealed record VpnTestResult(bool Success, string Code, double? Seconds);

/// <summary>Paire de clés WireGuard générée côté agent (« vpn.generateKeypair »). Les deux sont
/// en base64 standard (WireGuard) ; la clé privée ne doit jamais quitter le poste — ce contrat ne
/// sert qu'à générer puis à utiliser localement, pour publier la clé publique vers le serveur.</summary>
public sealed record VpnKeyPairDto(string PrivateKey, string PublicKey);

/// <summary>Enregistre ou met à jour un VPN (« vpn.save »). <paramref name="Id"/> null : création.
/// <paramref name="Origin"/> : champs affichés ou copiés — lecture seule, voir <see cref="VpnOrigin"/>.
/// <paramref name="TargetIds"/> : cibles sur lesquelles ce VPN s'exécute install (« LinkTarget ») ;
/// `GetProfilesResult.TargetTypes` porte le type de chaque cible, pour lier selon le type (un profil
/// FortiClient s'exécute sur une sauvegarde FortiClient, pas sur un serveur) — le côté serveur rejette
/// même un lien incohérent.</summary>
public sealed record VpnSaveRequest(
    Guid? Id,
    string Name,
    string Type,                      // cf. VpnProfileKind.WireGuard / VpnProfileKind.FortiClient
    VpnOrigin Origin,
    WireGuardFields? WireGuard,       // champs associés au type
    int? IdleDisconnectSeconds,       // défaut 300 côté serveur si omis
    IReadOnlyList<Guid> TargetIds);

/// <summary>Identifie un VPN par son identifiant (« vpn.delete », « vpn.knows »).</summary>
public sealed record VpnIdRequest(Guid Id);

/// <summary>Teste la connexion d'un VPN non encore sauvegardé (« vpn.check »). Les champs peuvent
/// venir du formulaire (clear texte, non stockés) ou rester absents pour un VPN déjà enregistré :
/// le serveur complète alors par le secret stocké, qu'il ne renvoie jamais. <paramref name="Id"/> non
/// null : le jeton de session (cf. contrats util_*) migre de l'Id d'avant-sauvegarde vers le vrai Id.
/// Seul WireGuard est testable avec <paramref name="WireGuard"/> hors du formulaire (voir
/// <c>IVpn.CheckAsync</c>) : le nom d'utilisateur FortiClient doit déjà être appris
/// (<see cref="VpnEventType.CredentialLearned"/>), pas testé depuis le formulaire.</summary>
public sealed record VpnCheckRequest(string Type, Guid? Id, WireGuardFields? WireGuard);

/// <summary>Valide un VPN pour/contre une cible donnée (« vpn.test »). <paramref name="ProfileId"/>
/// non null : compare au profil enregistré — dit lequel se routerait vers la cible, s'il existe ;
/// null : compare aux profils hors triggers avec la même portée effective (SSID) que la cible.</summary>
public sealed record VpnTargetRequest(Guid TargetId, Guid? ProfileId);

/// <summary>
/// One journal entry about a VPN profile, with its time, profile, kind, purpose and code. At is a
/// DateTimeOffset, so it keeps the offset it was recorded with, and ordering or comparison goes by
/// the same absolute instant whatever the offset. As a positional record, two entries whose six
/// fields are all equal compare as equal and hash alike, so identical entries cannot be told apart
/// in a set or by equality.
/// </summary>
public sealed record VpnJournalEntry(
    DateTimeOffset At, Guid ProfileId, string ProfileName, VpnJournalKind Kind, string Purpose, string Code);
