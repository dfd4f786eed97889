namespace GalbeRa.Backup.Application.Abstractions;

/// <summary>
/// Protège des secrets destinés à être rangés hors d'un conteneur fermé, dans la base ou dans un fichier, et capables de traverser un déploiement managé.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// <paramref name="purpose"/> identifie à quoi sert le secret ; un secret protégé pour un usage ne se lit que pour cet usage.
    /// </summary>
    string Protect(string purpose, string plaintext);

    /// <summary>
    /// Pass the same purpose used with Protect. A value protected for another purpose cannot be
    /// read here.
    /// </summary>
    string Unprotect(string purpose, string protectedValue);
}
