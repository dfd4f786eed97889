/*
 * Holds string constants naming the app-lock methods, each equal to its own identifier through
 * nameof, plus the WebAuthn relying-party id and its origin.
 */
namespace GalbeRa.Backup.Contracts;

public static class AppLockMethods
{
    public const string Password = nameof(Password);
    public const string Fido2 = nameof(Fido2);
    public const string Hello = nameof(Hello);
    public const string Piv = nameof(Piv);
    public const string Recovery = nameof(Recovery);

    /// <summary>Domaine WebAuthn (rpId) retenu pour l'application.</summary>
    public const string RelyingPartyId = "backup.galbera.local";

    public const string Origin = "https://backup.galbera.local";
}
