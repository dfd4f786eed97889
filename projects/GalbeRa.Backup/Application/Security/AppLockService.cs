/*
 * Guards pipe commands behind an application lock. A caller takes a random challenge, unlocks with
 * a password, a WebAuthn key, a card signature or the recovery code, and receives a random session
 * token held only in memory. CheckAsync then lets each command through or answers Locked or
 * StepUpRequired. Settings, credentials, the password hash and the recovery hash live in the
 * settings store, and every change to them goes through UpdateAsync on the stored value.
 * Challenges and sessions are both bound to the caller's SID and expire; sessions can also idle
 * out and carry an enrolment flag and a step-up time.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Security;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Le verrou de l'application. Ses réglages (section <c>applock</c>) sont gardés scellés par le service ; les défis
/// et les sessions ouvertes ne vivent qu'en mémoire, si bien qu'un redémarrage referme tout.
/// </summary>
/// <remarks>
/// Une session s'ouvre par le mot de passe, une clé (FIDO2, Hello), une carte (PIV) ou le code de secours. En mode
/// « TwoFactors », le mot de passe et une clé sont exigés ; un appelant qui n'a encore aucune clé obtient par le seul
/// mot de passe une session d'enrôlement, qui ne sert qu'à enrôler sa clé. Les actions sensibles demandent une
/// confirmation récente (step-up) quand <see cref="AppLockSettings.SensitiveActions"/> est posé.
/// </remarks>
public sealed class AppLockService(IServiceSettingsStore store, TimeProvider time, ILogger<AppLockService> logger)
{
    /// <summary>
    /// Refusal codes returned by CheckAsync; a null result there lets the command run.
    /// </summary>
    public const string Locked = "app-lock.locked";
    public const string StepUpRequired = "app-lock.step-up-required";

    /// <summary>
    /// Used for new hashes only; VerifyPassword reads the count back from each stored string, so
    /// older hashes still check after a change here.
    /// </summary>
    private const int PasswordIterations = 100_000;
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// A session lasts twelve hours from its opening whatever its use; only End or the idle limit
    /// in CheckAsync can end it earlier.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    /// <summary>
    /// A confirmation at 10:00 lets sensitive commands through until just before 10:05.
    /// </summary>
    private static readonly TimeSpan StepUpLifetime = TimeSpan.FromMinutes(5);

    /// <summary>Les commandes qui demandent une confirmation récente.</summary>
    private static readonly HashSet<string> Sensitive = new(StringComparer.OrdinalIgnoreCase)
    {
        "core.access.add", "core.access.remove", AppLockCommands.Save, AppLockCommands.RemoveCredential,
        AppLockCommands.RecoveryCode, "core.service-key.code", "core.logs.export",
    };

    /// <summary>
    /// Maps challenge id to challenge. Entries leave when TakeChallenge takes them or when a later
    /// NewChallenge finds them expired.
    /// </summary>
    private readonly ConcurrentDictionary<string, Challenge> _challenges = new();
    /// <summary>
    /// Maps session token to session. Expired entries are pruned only when a new session opens;
    /// Find ignores them in the meantime.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public async Task<AppLockStateDto> StateAsync(CallerIdentity caller, AppRole role, string? session, CancellationToken cancellationToken)
    {
        var settings = await ReadAsync(cancellationToken);
        var required = Applies(settings, role);
        var open = Find(caller, session);
        // Only this caller's own credentials are listed, matched by SID.
        var mine = settings.Credentials.Where(c => SameAccount(c, caller)).ToList();
        // Unlocked is reported when the lock does not apply to this role or the caller holds a
        // live non-enrolling session. Idle minutes go out as 0 when idle locking is off. The
        // next-to-last value flags a two-factor lock where the caller has no key of an enabled
        // kind yet.
        return new AppLockStateDto(
            settings.Enabled,
            required,
            !required || open is { Enrolling: false },
            settings.Mode,
            settings.Password && settings.PasswordHash is not null,
            [.. mine.Select(c => c.ToDto())],
            settings.Fido2,
            settings.Hello,
            settings.Piv,
            settings.IdleEnabled ? settings.IdleMinutes : 0,
            required && TwoFactors(settings) && !mine.Any(c => settings.UsesMethod(c.Kind)),
            settings.OnOpen);
    }

    public AppLockChallengeDto NewChallenge(CallerIdentity caller)
    {
        ArgumentNullException.ThrowIfNull(caller);
        var now = time.GetUtcNow();
        // Expired challenges are swept on each new request, so abandoned ones do not pile up.
        foreach (var old in _challenges.Where(c => c.Value.ExpiresUtc < now))
        {
            _challenges.TryRemove(old.Key, out _);
        }
        var id = Guid.NewGuid().ToString("N");
        var bytes = RandomNumberGenerator.GetBytes(32);
        // The challenge is bound to the caller's SID and expires two minutes after now.
        _challenges[id] = new Challenge(caller.Sid, bytes, now + ChallengeLifetime);
        return new AppLockChallengeDto(id, WebAuthnVerifier.Base64Url(bytes));
    }

    public async Task<AppLockSessionDto> UnlockAsync(
        CallerIdentity caller, AppRole role, string? session, AppLockUnlockRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(request);
        var settings = await ReadAsync(cancellationToken);
        string? newCode = null;
        bool enrolling = false;

        // A matching recovery code stands in for every other factor, even in two-factor mode, and
        // opens a full session or confirms a step-up.
        if (request.RecoveryCode is { } code)
        {
            // Matches compares the SHA-256 of the parsed secret with the stored hash in constant
            // time. A null parse or no stored hash fails.
            if (!Matches(settings.RecoveryHash, RecoveryCode.Parse(code)))
            {
                throw Refused(caller, "app-lock.recovery-wrong");
            }
            // The code opens once: a new one replaces it, to be shown and kept.
            newCode = NewRecoveryCode(out var hash);
            // The new code replaces the hash, so the used code stops working. The plain code stays
            // in RecoveryCode until ConfirmRecoveryAsync clears it.
            await store.UpdateAsync<AppLockSettings>(AppLockSettings.Section,
                s => Task.FromResult((s ?? new AppLockSettings()) with { RecoveryHash = hash, RecoveryCode = newCode }), cancellationToken);
            logger.LogWarning("Lock of the application opened with the recovery code by {Caller}; a new code was issued", caller.Name);
        }
        else
        {
            // A password counts only when one is given and the password method is on. A wrong one
            // throws at once, before any key is checked.
            var password = request.Password is { Length: > 0 } given && settings.Password
                ? VerifyPassword(settings.PasswordHash, given) ? true : throw Refused(caller, "app-lock.password-wrong")
                : false;
            // VerifyKeyAsync returns true or throws, so key is false only when no assertion or
            // card signature was sent.
            var key = request.Assertion is not null || request.Piv is not null
                ? await VerifyKeyAsync(caller, settings, request, cancellationToken)
                : false;
            var hasKey = settings.Credentials.Any(c => SameAccount(c, caller) && settings.UsesMethod(c.Kind));
            if (!password && !key)
            {
                throw Refused(caller, "app-lock.factor-missing");
            }
            // Two-factor mode needs both factors, except for a step-up on a live full session,
            // where one factor suffices. Example: with a right password and no key sent, an
            // enrolled key of an enabled kind means factor-missing; with no such key, an enrolment
            // session opens.
            if (TwoFactors(settings) && !(request.StepUp && Find(caller, session) is { Enrolling: false }) && !(password && key))
            {
                // Password alone and no key yet: enrolment of a key only.
                enrolling = password && !hasKey ? true : throw Refused(caller, "app-lock.factor-missing");
            }
        }

        var now = time.GetUtcNow();
        // A step-up on this caller's live full session refreshes that same token and keeps its
        // expiry. Any other request, step-up flag or not, opens a new session below.
        if (request.StepUp && Find(caller, session) is { Enrolling: false } current)
        {
            _sessions[session!] = current with { StepUpUtc = now, LastUtc = now };
            return new AppLockSessionDto(session!, current.ExpiresUtc, newCode);
        }

        foreach (var expired in _sessions.Where(s => s.Value.ExpiresUtc <= now))
        {
            _sessions.TryRemove(expired.Key, out _);
        }
        var token = WebAuthnVerifier.Base64Url(RandomNumberGenerator.GetBytes(32));
        // When the request asks for a step-up, the new session counts as confirmed now, so the
        // first unlock can also clear a sensitive action.
        var opened = new Session(caller.Sid, now + SessionLifetime, now, request.StepUp ? now : null, enrolling);
        _sessions[token] = opened;
        logger.LogInformation("Lock of the application opened by {Caller}{Enrolling}", caller.Name, enrolling ? " for enrolment" : string.Empty);
        return new AppLockSessionDto(token, opened.ExpiresUtc, newCode);
    }

    public void End(CallerIdentity caller, string? session)
    {
        // Only a live session of the same caller is removed; a token belonging to another SID is
        // left alone.
        if (session is not null && Find(caller, session) is not null)
        {
            _sessions.TryRemove(session, out _);
        }
    }

    public async Task<AppLockCredentialDto> EnrollAsync(CallerIdentity caller, AppLockEnrollRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(request);
        var settings = await ReadAsync(cancellationToken);
        // The kind must be enabled before the challenge is taken.
        if (!settings.UsesMethod(request.Kind))
        {
            throw new IpcInvalidRequestException("app-lock.method-disabled");
        }
        // Taking removes the challenge, so a failed enrolment needs a fresh NewChallenge.
        var challenge = TakeChallenge(caller, request.ChallengeId);
        AppLockCredential credential;
        try
        {
            if (request.Kind == AppLockMethods.Piv)
            {
                using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(request.Certificate ?? string.Empty));
                if (!VerifyCard(certificate, challenge, Convert.FromBase64String(request.Signature ?? string.Empty)))
                {
                    throw new CryptographicException("app-lock.key-refused");
                }
                // A card credential is identified by its certificate thumbprint. It stores the
                // whole certificate, which VerifyKeyAsync reloads to check later signatures.
                credential = new AppLockCredential
                {
                    Kind = request.Kind,
                    CredentialId = certificate.Thumbprint,
                    PublicKey = Convert.ToBase64String(certificate.RawData),
                };
            }
            else
            {
                var registered = WebAuthnVerifier.Register(
                    Convert.FromBase64String(request.AttestationObject ?? string.Empty),
                    Convert.FromBase64String(request.ClientDataJson ?? string.Empty),
                    challenge);
                credential = new AppLockCredential
                {
                    Kind = request.Kind,
                    CredentialId = WebAuthnVerifier.Base64Url(registered.Id),
                    PublicKey = Convert.ToBase64String(registered.PublicKey),
                    Algorithm = registered.Algorithm,
                    SignCount = registered.SignCount,
                };
            }
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // A CryptographicException whose message starts with app is passed on as a refusal
            // code, as for key-refused above. Any other such exception, or a FormatException from
            // bad base64, becomes key-invalid.
            throw new IpcInvalidRequestException(exception is CryptographicException { Message: ['a', 'p', 'p', ..] } ? exception.Message : "app-lock.key-invalid");
        }

        // The name falls back to the kind when it is blank or longer than 100 characters after
        // trimming. The SID stored here is what unlock later matches against the caller.
        credential = credential with
        {
            Name = request.Name?.Trim() is { Length: > 0 and <= 100 } name ? name : request.Kind,
            AccountName = caller.Name,
            AccountSid = caller.Sid,
            AddedUtc = time.GetUtcNow(),
        };
        await store.UpdateAsync<AppLockSettings>(AppLockSettings.Section, s =>
        {
            var current = s ?? new AppLockSettings();
            // The duplicate check runs on the stored list inside the update, by kind and
            // credential id together.
            if (current.Credentials.Any(c => c.Kind == credential.Kind && c.CredentialId == credential.CredentialId))
            {
                throw new IpcInvalidRequestException("app-lock.key-already");
            }
            return Task.FromResult(current with { Credentials = [.. current.Credentials, credential] });
        }, cancellationToken);
        logger.LogWarning("Key {Name} ({Kind}) enrolled for the lock of the application by {Caller}", credential.Name, credential.Kind, caller.Name);
        return credential.ToDto();
    }

    public async Task<AppLockSettingsDto> SettingsDtoAsync(CancellationToken cancellationToken) =>
        (await ReadAsync(cancellationToken)).ToDto();

    public async Task<AppLockSettingsDto> SaveAsync(CallerIdentity caller, AppRole role, AppLockSaveRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(request?.Settings);
        var given = request.Settings;
        // Idle minutes must lie in 1..1440, the mode must be Any or TwoFactors, and a new
        // password, when given, must be 8 to 256 characters.
        if (given.IdleMinutes is < 1 or > 1440 || given.Mode is not ("Any" or "TwoFactors")
            || request.NewPassword is { Length: < 8 or > 256 })
        {
            throw new IpcInvalidRequestException("invalid-request");
        }

        var saved = await store.UpdateAsync<AppLockSettings>(AppLockSettings.Section, s =>
        {
            var current = s ?? new AppLockSettings();
            // Every given flag replaces the stored one. The password hash, credentials and
            // recovery fields carry over from the stored record.
            var next = current with
            {
                Enabled = given.Enabled,
                Password = given.Password,
                Fido2 = given.Fido2,
                Hello = given.Hello,
                Piv = given.Piv,
                Mode = given.Mode,
                Administrators = given.Administrators,
                Operators = given.Operators,
                OnOpen = given.OnOpen,
                IdleEnabled = given.IdleEnabled,
                IdleMinutes = given.IdleMinutes,
                SensitiveActions = given.SensitiveActions,
            };
            if (request.NewPassword is { } password)
            {
                next = next with { PasswordHash = HashPassword(password), PasswordSetBy = caller.Name, PasswordSetUtc = time.GetUtcNow() };
            }
            // A lock no one could open is refused: the password or an enrolled key of an allowed kind is needed.
            if (next.Enabled && !(next.Password && next.PasswordHash is not null) && !next.Credentials.Any(c => next.UsesMethod(c.Kind)))
            {
                throw new IpcInvalidRequestException("app-lock.no-method");
            }
            // Turning the lock on with no recovery hash issues a code. It stays in RecoveryCode
            // until ConfirmRecoveryAsync clears it.
            if (next.Enabled && next.RecoveryHash is null)
            {
                next = next with { RecoveryCode = NewRecoveryCode(out var hash), RecoveryHash = hash };
            }
            return Task.FromResult(next);
        }, cancellationToken);
        logger.LogWarning("Lock of the application set by {Caller}: enabled {Enabled}, mode {Mode}{Password}",
            caller.Name, saved.Enabled, saved.Mode, request.NewPassword is null ? string.Empty : ", new password");
        return saved.ToDto();
    }

    public async Task<AppLockSettingsDto> RemoveCredentialAsync(CallerIdentity caller, AppRole role, Guid id, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        var saved = await store.UpdateAsync<AppLockSettings>(AppLockSettings.Section, s =>
        {
            var current = s ?? new AppLockSettings();
            // The credential is matched by Id across all accounts, not only the caller's.
            var removed = current.Credentials.FirstOrDefault(c => c.Id == id) ?? throw new IpcInvalidRequestException("app-lock.key-unknown");
            return Task.FromResult(current with { Credentials = [.. current.Credentials.Where(c => c != removed)] });
        }, cancellationToken);
        logger.LogWarning("Key {Id} of the lock of the application removed by {Caller}", id, caller.Name);
        return saved.ToDto();
    }

    /// <summary>Le code de secours en attente d'être gardé ; un nouveau s'il n'y en a pas.</summary>
    public async Task<string> RecoveryCodeAsync(CallerIdentity caller, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        var saved = await store.UpdateAsync<AppLockSettings>(AppLockSettings.Section, s =>
        {
            var current = s ?? new AppLockSettings();
            // A pending code is returned as it is. Otherwise a new code and hash are stored, and
            // the new hash means an older code no longer opens.
            return Task.FromResult(current.RecoveryCode is not null
                ? current
                : current with { RecoveryCode = NewRecoveryCode(out var hash), RecoveryHash = hash });
        }, cancellationToken);
        logger.LogWarning("Recovery code of the lock of the application shown to {Caller}", caller.Name);
        return saved.RecoveryCode!;
    }

    public async Task<AppLockSettingsDto> ConfirmRecoveryAsync(CallerIdentity caller, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(caller);
        // Only the plain code is cleared; the hash stays, so the code still opens.
        var saved = await store.UpdateAsync<AppLockSettings>(AppLockSettings.Section,
            s => Task.FromResult((s ?? new AppLockSettings()) with { RecoveryCode = null }), cancellationToken);
        logger.LogWarning("Recovery code of the lock of the application confirmed as kept by {Caller}", caller.Name);
        return saved.ToDto();
    }

    /// <summary>
    /// La barrière : null laisse passer la commande, sinon le code du refus. Sans session ouverte, seules les
    /// commandes de <see cref="AppLockCommands.OpenWhileLocked"/> passent ; une session d'enrôlement n'ouvre que
    /// l'enrôlement ; une action sensible demande une confirmation de moins de cinq minutes.
    /// </summary>
    public async Task<string?> CheckAsync(CallerIdentity caller, AppRole role, string command, string? session, CancellationToken cancellationToken)
    {
        // Commands in OpenWhileLocked pass before the settings are even read.
        if (AppLockCommands.OpenWhileLocked.Contains(command, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }
        var settings = await ReadAsync(cancellationToken);
        if (!Applies(settings, role))
        {
            return null;
        }

        var now = time.GetUtcNow();
        var open = Find(caller, session);
        // Example: with IdleMinutes 15 and last use at 10:00, a command at 10:16 drops the session
        // and gets Locked. One at 10:14 passes and moves LastUtc to 10:14.
        if (open is not null && settings.IdleEnabled && now - open.LastUtc > TimeSpan.FromMinutes(settings.IdleMinutes))
        {
            _sessions.TryRemove(session!, out _);
            open = null;
        }
        // An enrolment session lets through the enrol command alone.
        if (open is null || (open.Enrolling && !string.Equals(command, AppLockCommands.Enroll, StringComparison.OrdinalIgnoreCase)))
        {
            return Locked;
        }
        // Each command let through refreshes LastUtc, so the idle timer runs from the latest use.
        _sessions[session!] = open with { LastUtc = now };
        return settings.SensitiveActions && Sensitive.Contains(command) && !(open.StepUpUtc is { } up && now - up < StepUpLifetime)
            ? StepUpRequired
            : null;
    }

    /// <summary>Au démarrage : note au journal la levée du verrou faite hors service (<c>--reset-app-lock</c>).</summary>
    public async Task LogResetAsync(CancellationToken cancellationToken)
    {
        var settings = await store.ReadAsync<AppLockSettings>(AppLockSettings.Section, cancellationToken);
        if (settings is null || settings.ResetLogged)
        {
            return;
        }
        logger.LogWarning("Lock of the application turned off offline by {Account} at {Time:u}", settings.ResetBy, settings.ResetUtc);
        // ResetLogged is stored as true after logging, so later starts do not log the same reset
        // again.
        await store.UpdateAsync<AppLockSettings>(AppLockSettings.Section,
            s => Task.FromResult((s ?? settings) with { ResetLogged = true }), cancellationToken);
    }

    private async Task<AppLockSettings> ReadAsync(CancellationToken cancellationToken) =>
        await store.ReadAsync<AppLockSettings>(AppLockSettings.Section, cancellationToken) ?? new AppLockSettings();

    /// <summary>
    /// Any role but Administrator, None included, follows the Operators flag.
    /// </summary>
    private static bool Applies(AppLockSettings settings, AppRole role) =>
        settings.Enabled && (role == AppRole.Administrator ? settings.Administrators : settings.Operators);

    private static bool TwoFactors(AppLockSettings settings) => settings.Mode == "TwoFactors";

    private static bool SameAccount(AppLockCredential credential, CallerIdentity caller) =>
        string.Equals(credential.AccountSid, caller.Sid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A token counts only if it exists, belongs to this caller's SID and has not expired.
    /// </summary>
    private Session? Find(CallerIdentity caller, string? session) =>
        session is not null && _sessions.TryGetValue(session, out var open)
        && string.Equals(open.CallerSid, caller.Sid, StringComparison.OrdinalIgnoreCase) && open.ExpiresUtc > time.GetUtcNow()
            ? open
            : null;

    /// <summary>
    /// The challenge is removed before the checks, so a mismatched or expired id is used up too.
    /// </summary>
    private byte[] TakeChallenge(CallerIdentity caller, string? id) =>
        id is not null && _challenges.TryRemove(id, out var challenge)
        && string.Equals(challenge.CallerSid, caller.Sid, StringComparison.OrdinalIgnoreCase) && challenge.ExpiresUtc > time.GetUtcNow()
            ? challenge.Bytes
            : throw new IpcInvalidRequestException("app-lock.challenge-expired");

    private async Task<bool> VerifyKeyAsync(CallerIdentity caller, AppLockSettings settings, AppLockUnlockRequest request, CancellationToken cancellationToken)
    {
        var challenge = TakeChallenge(caller, request.ChallengeId);
        var wanted = request.Assertion?.CredentialId ?? request.Piv!.Thumbprint;
        // The credential must be this caller's, of an enabled kind and with the wanted id, and
        // must be a card exactly when a card signature is sent.
        var credential = settings.Credentials.FirstOrDefault(c => SameAccount(c, caller) && settings.UsesMethod(c.Kind)
            && string.Equals(c.CredentialId, wanted, StringComparison.OrdinalIgnoreCase)
            && (c.Kind == AppLockMethods.Piv) == (request.Piv is not null))
            ?? throw Refused(caller, "app-lock.key-refused");
        try
        {
            if (request.Piv is { } card)
            {
                using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(credential.PublicKey));
                return VerifyCard(certificate, challenge, Convert.FromBase64String(card.Signature)) ? true : throw Refused(caller, "app-lock.key-refused");
            }
            // Verify returns the new signature counter, which is stored back on the credential,
            // matched by Id, inside the update.
            var count = WebAuthnVerifier.Verify(request.Assertion!, Convert.FromBase64String(credential.PublicKey), credential.Algorithm, credential.SignCount, challenge);
            await store.UpdateAsync<AppLockSettings>(AppLockSettings.Section, s =>
            {
                var current = s ?? settings;
                return Task.FromResult(current with { Credentials = [.. current.Credentials.Select(c => c.Id == credential.Id ? c with { SignCount = count } : c)] });
            }, cancellationToken);
            return true;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            throw Refused(caller, exception is CryptographicException { Message: ['a', 'p', 'p', ..] } ? exception.Message : "app-lock.key-refused");
        }
    }

    /// <summary>La signature de la carte sur le défi, par la clé publique de son certificat (RSA PKCS#1 ou ECDSA, SHA-256).</summary>
    private static bool VerifyCard(X509Certificate2 certificate, byte[] challenge, byte[] signature)
    {
        // RSA is tried first. An EC key accepts either a DER-encoded signature or the fixed-width
        // one that is the default for VerifyData.
        using var rsa = certificate.GetRSAPublicKey();
        if (rsa is not null)
        {
            return rsa.VerifyData(challenge, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        using var ecdsa = certificate.GetECDsaPublicKey();
        return ecdsa is not null
            && (ecdsa.VerifyData(challenge, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)
                || ecdsa.VerifyData(challenge, signature, HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// It logs the refusal and returns the exception; callers throw it.
    /// </summary>
    private IpcInvalidRequestException Refused(CallerIdentity caller, string code)
    {
        logger.LogWarning("Lock of the application: opening refused to {Caller} ({Code})", caller.Name, code);
        return new IpcInvalidRequestException(code);
    }

    /// <summary>PBKDF2-SHA256, sel de 16 octets : <c>pbkdf2-sha256$itérations$sel$clé</c>.</summary>
    internal static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordIterations, HashAlgorithmName.SHA256, 32);
        // The iteration count is written into the string so verification can reproduce it.
        return $"pbkdf2-sha256${PasswordIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    internal static bool VerifyPassword(string? stored, string password)
    {
        var parts = stored?.Split('$');
        // A string that is not four $-separated parts with the pbkdf2-sha256 tag and a numeric
        // count fails without deriving a key.
        if (parts is not { Length: 4 } || parts[0] != "pbkdf2-sha256" || !int.TryParse(parts[1], out var iterations))
        {
            return false;
        }
        var expected = Convert.FromBase64String(parts[3]);
        // The derived length follows the stored key, and FixedTimeEquals compares without leaking
        // where the bytes differ.
        var key = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(key, expected);
    }

    /// <summary>Un code de secours (32 octets au format de <see cref="RecoveryCode"/>) et l'empreinte SHA-256 gardée.</summary>
    private static string NewRecoveryCode(out string hash)
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        // Only the SHA-256 of the secret is kept for Matches; the formatted code is what the
        // caller sees.
        hash = Convert.ToBase64String(SHA256.HashData(secret));
        return RecoveryCode.Format(secret);
    }

    private static bool Matches(string? hash, byte[]? secret) =>
        hash is not null && secret is not null
        && CryptographicOperations.FixedTimeEquals(SHA256.HashData(secret), Convert.FromBase64String(hash));

    private sealed record Challenge(string CallerSid, byte[] Bytes, DateTimeOffset ExpiresUtc);

    /// <summary>
    /// LastUtc drives the idle limit, and StepUpUtc drives the five-minute confirmation window.
    /// </summary>
    private sealed record Session(string CallerSid, DateTimeOffset ExpiresUtc, DateTimeOffset LastUtc, DateTimeOffset? StepUpUtc, bool Enrolling);
}
