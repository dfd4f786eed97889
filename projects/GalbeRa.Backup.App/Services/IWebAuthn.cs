/*
 * Offers two availability flags, registration from a challenge, account details and a hello flag,
 * and assertion of a challenge against a list of credential identifiers.
 */
namespace GalbeRa.Backup.App.Services;

public interface IWebAuthn
{
    bool IsAvailable { get; }
    bool IsHelloAvailable { get; }
    Task<WebAuthnRegistration> RegisterAsync(string challenge, string? accountSid, string accountName, bool hello, CancellationToken cancellationToken = default);
    Task<GalbeRa.Backup.Contracts.AppLockAssertionDto> AssertAsync(string challenge, IReadOnlyList<string> credentialIds, bool hello, CancellationToken cancellationToken);
}
