namespace GalbeRa.Backup.Application.Security;

/// <summary>Une clé WebAuthn lue à l'enrôlement : identifiant, clé publique (SubjectPublicKeyInfo), algorithme COSE, compteur.</summary>
public sealed record WebAuthnCredential(byte[] Id, byte[] PublicKey, int Algorithm, uint SignCount);
