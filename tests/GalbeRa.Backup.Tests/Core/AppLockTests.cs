/*
 * Exercises the application lock through CoreHost over the pipe: saving lock settings, unlocking
 * by password, enrolled FIDO2 key or recovery code, and the gating of commands that follows. An
 * unlock returns a session token, and later requests carry it for the lock to let them through;
 * ending the session locks them out again. Registration and Assertion build by hand the bytes a
 * FIDO2 authenticator would send, signed with a P-256 key made in the test, against the relying
 * party id and origin of AppLockMethods. The last test runs the offline reset tool between two
 * hosts on one data folder.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Security;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Infrastructure;
using GalbeRa.Backup.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Tests.Core;

// The lock of the application, set, opened and enforced by the service.
public sealed class AppLockTests
{
    private const string Password = "correct horse battery";

    [Fact]
    public async Task Lock_gates_commands_until_opened_by_password_or_enrolled_key()
    {
        await using var host = await CoreHost.StartAsync();
        // With no lock saved, the lock state reads as open even without a session.
        Assert.True((await host.OkAsync<AppLockStateDto>(AppLockCommands.State)).Unlocked);

        var settings = await LockAsync(host);
        // Saving with a password answers the settings, and a recovery code is now pending.
        Assert.True(settings is { Enabled: true, HasPassword: true, RecoveryPending: true });

        // Locked: only what opens the lock passes.
        Assert.Equal((IpcStatus.Denied, AppLockService.Locked), await StatusAsync(host, IpcCommands.Access));
        // The service status still answers while locked, unlike the access list above.
        await host.OkAsync<Contracts.ServiceStatusDto>(IpcCommands.ServiceStatus);
        Assert.False((await host.OkAsync<AppLockStateDto>(AppLockCommands.State)).Unlocked);

        Assert.Equal((IpcStatus.Invalid, "app-lock.password-wrong"),
            await StatusAsync(host, AppLockCommands.Unlock, new AppLockUnlockRequest(null, "wrong horse", null, null, null, false)));

        // The returned token is what opens commands; it is passed as the session of each later
        // call.
        var session = await host.OkAsync<AppLockSessionDto>(AppLockCommands.Unlock, new AppLockUnlockRequest(null, Password, null, null, null, false));
        await host.OkAsync<AccessInfoDto>(IpcCommands.Access, session: session.Token);
        Assert.True((await host.OkAsync<AppLockStateDto>(AppLockCommands.State, session: session.Token)).Unlocked);

        // A FIDO2 key is enrolled in the open session, then opens the lock on its own.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Each registration or key unlock takes a fresh challenge, whose id and value the request
        // carries back.
        var challenge = await host.OkAsync<AppLockChallengeDto>(AppLockCommands.Challenge);
        var (attestation, created) = Registration(key, challenge.Challenge);
        var credential = await host.OkAsync<AppLockCredentialDto>(AppLockCommands.Enroll,
            new AppLockEnrollRequest("Fido2", "Desk key", challenge.Id, attestation, created, null, null), session.Token);
        // Ending the session makes its token worthless, as the next assertion checks with the same
        // token.
        await host.OkAsync<object?>(AppLockCommands.End, session: session.Token);
        Assert.Equal((IpcStatus.Denied, AppLockService.Locked), await StatusAsync(host, IpcCommands.Access, session: session.Token));

        challenge = await host.OkAsync<AppLockChallengeDto>(AppLockCommands.Challenge);
        // The signature counter starts at 1, above the 0 written in the registration data; this
        // unlock uses up the challenge.
        var byKey = await host.OkAsync<AppLockSessionDto>(AppLockCommands.Unlock,
            new AppLockUnlockRequest(challenge.Id, null, Assertion(key, credential.CredentialId!, challenge.Challenge, 1), null, null, false));
        await host.OkAsync<AccessInfoDto>(IpcCommands.Access, session: byKey.Token);

        // A challenge answers once; a replayed assertion is refused.
        Assert.Equal((IpcStatus.Invalid, "app-lock.challenge-expired"), await StatusAsync(host, AppLockCommands.Unlock,
            new AppLockUnlockRequest(challenge.Id, null, Assertion(key, credential.CredentialId!, challenge.Challenge, 2), null, null, false)));
    }

    // A sensitive command needs a recent confirmation in an open session; a lock no one could open is refused.
    [Fact]
    public async Task Lock_asks_a_step_up_for_sensitive_commands_and_refuses_an_unopenable_lock()
    {
        await using var host = await CoreHost.StartAsync();
        // A lock with the password method turned off and no key enrolled could never be opened, so
        // the save is refused.
        var request = new AppLockSaveRequest(Settings(enabled: true) with { Password = false }, null);
        Assert.Equal((IpcStatus.Invalid, "app-lock.no-method"), await StatusAsync(host, AppLockCommands.Save, request));

        await LockAsync(host);
        var session = await host.OkAsync<AppLockSessionDto>(AppLockCommands.Unlock, new AppLockUnlockRequest(null, Password, null, null, null, false));
        var add = new AccessChangeRequest("Operator", "S-1-22-2-4242");
        // The open session alone is not enough for adding an access group.
        Assert.Equal((IpcStatus.Denied, AppLockService.StepUpRequired), await StatusAsync(host, IpcCommands.AddAccessGroup, add, session.Token));

        // Unlocking again with the last flag set, inside the session, gives the confirmation the
        // sensitive command needs.
        await host.OkAsync<AppLockSessionDto>(AppLockCommands.Unlock, new AppLockUnlockRequest(null, Password, null, null, null, true), session.Token);
        await host.OkAsync<AccessInfoDto>(IpcCommands.AddAccessGroup, add, session.Token);

        // The recovery code opens the lock once and is replaced by a new one.
        var code = await host.OkAsync<string>(AppLockCommands.RecoveryCode, session: session.Token);
        // The code unlocks without a session, and the answer carries its replacement.
        var recovered = await host.OkAsync<AppLockSessionDto>(AppLockCommands.Unlock, new AppLockUnlockRequest(null, null, null, null, code, false));
        Assert.NotNull(recovered.NewRecoveryCode);
        Assert.NotEqual(code, recovered.NewRecoveryCode);
        // The first code is spent and is now refused.
        Assert.Equal((IpcStatus.Invalid, "app-lock.recovery-wrong"),
            await StatusAsync(host, AppLockCommands.Unlock, new AppLockUnlockRequest(null, null, null, null, code, false)));
    }

    // Two factors: the password alone opens only the enrolment of a first key; then password and key together open.
    [Fact]
    public async Task Two_factor_lock_forces_a_first_key_then_needs_both()
    {
        await using var host = await CoreHost.StartAsync();
        // Mode TwoFactors is set through with on the same base settings.
        await host.OkAsync<AppLockSettingsDto>(AppLockCommands.Save, new AppLockSaveRequest(Settings(enabled: true) with { Mode = "TwoFactors" }, Password));

        var enrolling = await host.OkAsync<AppLockSessionDto>(AppLockCommands.Unlock, new AppLockUnlockRequest(null, Password, null, null, null, false));
        // The password alone gives a session that may enrol a key but stays locked for everything
        // else.
        Assert.True((await host.OkAsync<AppLockStateDto>(AppLockCommands.State, session: enrolling.Token)) is { NeedsEnrollment: true, Unlocked: false });
        Assert.Equal((IpcStatus.Denied, AppLockService.Locked), await StatusAsync(host, IpcCommands.Access, session: enrolling.Token));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var challenge = await host.OkAsync<AppLockChallengeDto>(AppLockCommands.Challenge);
        var (attestation, created) = Registration(key, challenge.Challenge);
        var credential = await host.OkAsync<AppLockCredentialDto>(AppLockCommands.Enroll,
            new AppLockEnrollRequest("Fido2", "Desk key", challenge.Id, attestation, created, null, null), enrolling.Token);

        // Once a key is enrolled, the password alone no longer opens the lock.
        Assert.Equal((IpcStatus.Invalid, "app-lock.factor-missing"),
            await StatusAsync(host, AppLockCommands.Unlock, new AppLockUnlockRequest(null, Password, null, null, null, false)));
        // A confirmation sent once the session is gone (a restarted service) is an unlock: it too needs both factors.
        Assert.Equal((IpcStatus.Invalid, "app-lock.factor-missing"),
            await StatusAsync(host, AppLockCommands.Unlock, new AppLockUnlockRequest(null, Password, null, null, null, true)));
        challenge = await host.OkAsync<AppLockChallengeDto>(AppLockCommands.Challenge);
        // Password and key assertion in one request open the lock.
        var both = await host.OkAsync<AppLockSessionDto>(AppLockCommands.Unlock,
            new AppLockUnlockRequest(challenge.Id, Password, Assertion(key, credential.CredentialId!, challenge.Challenge, 1), null, null, false));
        await host.OkAsync<AccessInfoDto>(IpcCommands.Access, session: both.Token);
    }

    // --reset-app-lock: offline, the lock is turned off with its keys kept; the service then logs the reset once.
    [Fact]
    public async Task Reset_tool_turns_the_lock_off_and_the_service_notes_it()
    {
        string data;
        // The host is disposed at the end of this block, so the tool below works on the data
        // folder with the service stopped.
        await using (var host = await CoreHost.StartAsync())
        {
            await LockAsync(host);
            data = host.Data;
        }

        var output = new StringWriter();
        // Exit code 0 and a message on the writer mean the lock was turned off.
        Assert.Equal(0, await AppLockResetTool.RunAsync(new ProductPaths(data), output));
        Assert.Contains("turned off", output.ToString());

        await using var again = await CoreHost.StartAsync(data);
        // Access answers without any unlock, so the lock is off after the restart.
        await again.OkAsync<AccessInfoDto>(IpcCommands.Access);
        var store = again.Services.GetRequiredService<IServiceSettingsStore>();
        // The reset is not yet logged after the restart; LogResetAsync is called by hand to mark
        // it.
        Assert.False((await store.ReadAsync<AppLockSettings>(AppLockSettings.Section, default))!.ResetLogged);
        await again.Services.GetRequiredService<AppLockService>().LogResetAsync(default);
        var settings = (await store.ReadAsync<AppLockSettings>(AppLockSettings.Section, default))!;
        // The password hash is kept while the lock is off, and ResetBy records who reset it.
        Assert.True(settings is { Enabled: false, ResetLogged: true, PasswordHash: not null });
        Assert.False(string.IsNullOrEmpty(settings.ResetBy));

        // A data folder whose key is gone: the tool stops and says so.
        File.Delete(Path.Combine(data, "keys", "service.key"));
        // Without service.key the tool exits with 1.
        Assert.Equal(1, await AppLockResetTool.RunAsync(new ProductPaths(data), output));
    }

    private static async Task<AppLockSettingsDto> LockAsync(CoreHost host) =>
        await host.OkAsync<AppLockSettingsDto>(AppLockCommands.Save, new AppLockSaveRequest(Settings(enabled: true), Password));

    /// <summary>
    /// Base settings for the tests; Enabled comes from the argument, and the tests change Password
    /// and Mode through with.
    /// </summary>
    private static AppLockSettingsDto Settings(bool enabled) =>
        new(enabled, true, false, null, null, true, false, false, "Any", true, true, true, true, 15, true, false, []);

    private static async Task<(IpcStatus, string?)> StatusAsync(CoreHost host, string command, object? payload = null, string? session = null)
    {
        var response = await host.SendAsync(command, payload, session);
        return (response.Status, response.Error);
    }

    /// <summary>What a FIDO2 authenticator returns at registration: a "none" attestation of an ES256 key.</summary>
    private static (string Attestation, string ClientData) Registration(ECDsa key, string challenge)
    {
        // Q is the public point of the key; its X and Y go into the COSE key below.
        var point = key.ExportParameters(false).Q;
        // A COSE_Key map of five entries: key type 2 (EC2), algorithm -7 (ES256), curve 1 (P-256),
        // then the x and y coordinates under -2 and -3.
        var cose = new CborWriter();
        cose.WriteStartMap(5);
        cose.WriteInt32(1); cose.WriteInt32(2);
        cose.WriteInt32(3); cose.WriteInt32(-7);
        cose.WriteInt32(-1); cose.WriteInt32(1);
        cose.WriteInt32(-2); cose.WriteByteString(point.X);
        cose.WriteInt32(-3); cose.WriteByteString(point.Y);
        cose.WriteEndMap();
        // A credential id made of the bytes 1 to 16; the enrolment answer gives back the id that
        // later assertions name.
        byte[] id = [.. Enumerable.Range(1, 16).Select(i => (byte)i)];
        // Authenticator data as WebAuthn lays it out: the SHA-256 of the relying party id, flags
        // 0x45 (user present, user verified, attested data included), a signature counter of 0 in
        // four bytes, 16 bytes of AAGUID, the id length in two big-endian bytes, the id, then the
        // COSE key.
        byte[] authData = [.. RpIdHash(), 0x45, 0, 0, 0, 0, .. new byte[16], 0, (byte)id.Length, .. id, .. cose.Encode()];

        // The attestation object of format none: an empty statement and the authenticator data.
        var attestation = new CborWriter();
        attestation.WriteStartMap(3);
        attestation.WriteTextString("fmt"); attestation.WriteTextString("none");
        attestation.WriteTextString("attStmt"); attestation.WriteStartMap(0); attestation.WriteEndMap();
        attestation.WriteTextString("authData"); attestation.WriteByteString(authData);
        attestation.WriteEndMap();
        // Both parts are base64 encoded, as the enrol request takes them.
        return (Convert.ToBase64String(attestation.Encode()), Convert.ToBase64String(ClientData("webauthn.create", challenge)));
    }

    private static AppLockAssertionDto Assertion(ECDsa key, string credentialId, string challenge, uint counter)
    {
        // Flags 0x05 (user present and verified) and the counter as four big-endian bytes, so 1
        // gives 00 00 00 01; no attested data follows in an assertion.
        byte[] authData = [.. RpIdHash(), 0x05, (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter];
        var clientData = ClientData("webauthn.get", challenge);
        // The signature covers the authenticator data followed by the SHA-256 of the client data,
        // in DER form.
        var signature = key.SignData([.. authData, .. SHA256.HashData(clientData)], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new AppLockAssertionDto(credentialId, Convert.ToBase64String(authData), Convert.ToBase64String(clientData), Convert.ToBase64String(signature));
    }

    private static byte[] RpIdHash() => SHA256.HashData(Encoding.UTF8.GetBytes(AppLockMethods.RelyingPartyId));

    /// <summary>
    /// Client data JSON with the type, the challenge as the service sent it and the expected
    /// origin; the same bytes are hashed for the signature.
    /// </summary>
    private static byte[] ClientData(string type, string challenge) =>
        Encoding.UTF8.GetBytes($$"""{"type":"{{type}}","challenge":"{{challenge}}","origin":"{{AppLockMethods.Origin}}"}""");
}
