using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalbeRa.Backup.Contracts;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Verifies WebAuthn credential enrolment and assertions with no third-party
/// dependency. Supports the two algorithms Windows Hello and mainstream FIDO2
/// authenticators produce - ES256 (COSE algorithm -7, ECDSA P-256) and RS256
/// (COSE algorithm -257, RSASSA-PKCS1-v1_5 with SHA-256). The relying party is
/// fixed: the origin is `backup.galbera.local` and the user verification
/// flag is required so a credential cannot be used without the device unlock
/// factors the authenticator enforces.
///
/// Reference: W3C WebAuthn Level 2, https://www.w3.org/TR/webauthn-2/ .
/// </summary>
public static class WebAuthnVerifier
{
    /// <summary>COSE algorithm identifier for ECDSA P-256 with SHA-256.</summary>
    public const int Es256 = -7;

    /// <summary>COSE algorithm identifier for RSASSA-PKCS1-v1_5 with SHA-256.</summary>
    public const int Rs256 = -257;

    /// <summary>Flag bit indicating the user was present.</summary>
    private const byte UserPresent = 0x01;
    /// <summary>Flag bit indicating the user was verified by the authenticator.</summary>
    private const byte UserVerified = 0x04;
    /// <summary>Flag bit indicating attested credential data is present.</summary>
    private const byte AttestedData = 0x40;

    /// <summary>
    /// Reads an attestation object and returns the credential to store. Only
    /// the credential identifier and public key are used; no attestation
    /// statement is interpreted.
    /// </summary>
    public static WebAuthnCredential Register(byte[] attestationObject, byte[] clientDataJson, byte[] challenge)
    {
        ArgumentNullException.ThrowIfNull(attestationObject);
        // The client data is checked first, so a wrong type, origin or challenge is refused before
        // the attestation is parsed.
        CheckClientData(clientDataJson, challenge, "webauthn.create");

        byte[]? authData = null;
        try
        {
            var reader = new CborReader(attestationObject, CborConformanceMode.Lax);
            var entries = reader.ReadStartMap();
            // Handles both definite maps, which give a count, and indefinite ones, which give null
            // and are read until the end marker.
            for (var i = 0; entries is null ? reader.PeekState() != CborReaderState.EndMap : i < entries; i++)
            {
                // Keys must be text. Any other key type throws InvalidOperationException and
                // becomes key-invalid.
                var key = reader.ReadTextString();
                if (key == "authData")
                {
                    authData = reader.ReadByteString();
                }
                else
                {
                    reader.SkipValue();
                }
            }
        }
        catch (Exception exception) when (exception is CborContentException or InvalidOperationException)
        {
            throw new CryptographicException("app-lock.key-invalid", exception);
        }

        // 55 bytes is the fixed prefix before the credential id: 32 for the RP hash, 1 for flags,
        // 4 for the counter, 16 for the AAGUID and 2 for the length.
        if (authData is null || authData.Length < 55)
        {
            throw new CryptographicException("app-lock.key-invalid");
        }
        CheckAuthenticatorData(authData);
        if ((authData[32] & AttestedData) == 0)
        {
            throw new CryptographicException("app-lock.key-invalid");
        }

        // authenticatorData: 32-byte RP id hash, flags, 4-byte counter,
        // attestedCredData: 16-byte AAGUID, 2-byte credential id length, the
        // credential id bytes, then the authenticator's COSE public key.
        var counter = ReadUInt32(authData, 33);
        // Big-endian 16-bit length.
        var credentialLength = (authData[53] << 8) | authData[54];
        // The id must be 1 to 1023 bytes, with at least one byte left for the key. A 64-byte id
        // spans 55..119, so authData needs at least 120 bytes.
        if (credentialLength > 1023 || credentialLength == 0 || authData.Length < 55 + credentialLength + 1)
        {
            throw new CryptographicException("app-lock.key-invalid");
        }
        var id = authData[55..(55 + credentialLength)];
        var (publicKey, algorithm) = ReadCoseKey(authData.AsMemory(55 + credentialLength));

        return new WebAuthnCredential(id, publicKey, algorithm, counter);
    }

    /// <summary>
    /// Verifies an assertion over the supplied challenge with the stored public
    /// key. Returns the new signature counter; throws when the signature is
    /// wrong, the flags are not user-verified, the origin does not match, or
    /// the counter moved backwards (which signals a cloned authenticator).
    /// </summary>
    public static uint Verify(AppLockAssertionDto assertion, byte[] publicKey, int algorithm, uint storedCount, byte[] challenge)
    {
        ArgumentNullException.ThrowIfNull(assertion);
        var authenticator = Base64(assertion.AuthenticatorData);
        var clientData = Base64(assertion.ClientDataJson);
        var signature = Base64(assertion.Signature);

        CheckClientData(clientData, challenge, "webauthn.get");
        // 37 bytes covers the RP hash, flags and counter; assertions carry no attested data.
        if (authenticator.Length < 37)
        {
            throw new CryptographicException("app-lock.key-refused");
        }
        CheckAuthenticatorData(authenticator);

        // The signature covers the authenticator data followed by the SHA-256 of the raw client
        // data JSON bytes.
        byte[] signed = [.. authenticator, .. SHA256.HashData(clientData)];
        bool accepted;
        try
        {
            // An unsupported algorithm, or a key or signature that fails to import, is a refusal
            // rather than a distinct error.
            accepted = algorithm switch
            {
                Rs256 => VerifyRsa(publicKey, signed, signature),
                Es256 => VerifyEc(publicKey, signed, signature),
                _ => false,
            };
        }
        catch (CryptographicException)
        {
            accepted = false;
        }
        if (!accepted)
        {
            throw new CryptographicException("app-lock.key-refused");
        }

        var count = ReadUInt32(authenticator, 33);
        // Both counters at zero means the authenticator keeps no counter, and that is accepted.
        // Otherwise the count must rise strictly: with 5 stored, 6 passes, while 5 or 0 fails as
        // cloned.
        if (count != 0 || storedCount != 0)
        {
            if (count <= storedCount)
            {
                throw new CryptographicException("app-lock.key-cloned");
            }
        }
        return count;
    }

    /// <summary>
    /// Encodes bytes as the unpadded, URL-safe base64 the client must echo back
    /// as the challenge.
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Decodes unpadded, URL-safe base64.</summary>
    public static byte[] FromBase64Url(string text)
    {
        var padded = (text ?? string.Empty).Replace('-', '+').Replace('_', '/');
        try
        {
            // Pads to a multiple of four, so 22 characters get two '='. A length of 1 mod 4 gets
            // three, which decoding rejects as key-invalid.
            return Convert.FromBase64String(padded.PadRight(padded.Length + ((4 - (padded.Length % 4)) % 4), '='));
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("app-lock.key-invalid", exception);
        }
    }

    private static byte[] Base64(string text)
    {
        try
        {
            // Assertion fields are read as standard, padded base64, unlike the URL-safe challenge.
            return Convert.FromBase64String(text ?? string.Empty);
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("app-lock.key-refused", exception);
        }
    }

    /// <summary>
    /// Confirms the client data names the expected operation, the expected
    /// origin, and carries the challenge this service issued.
    /// </summary>
    private static void CheckClientData(byte[] clientDataJson, byte[] challenge, string type)
    {
        ArgumentNullException.ThrowIfNull(clientDataJson);
        try
        {
            using var document = JsonDocument.Parse(clientDataJson);
            var root = document.RootElement;
            // A missing property throws KeyNotFoundException and a non-string one
            // InvalidOperationException; both map to key-refused below. A malformed challenge
            // throws key-invalid from FromBase64Url, which this filter lets through. A challenge
            // of another length fails FixedTimeEquals.
            if (root.GetProperty("type").GetString() != type
                || root.GetProperty("origin").GetString() != "https://backup.galbera.local"
                || !CryptographicOperations.FixedTimeEquals(FromBase64Url(root.GetProperty("challenge").GetString() ?? string.Empty), challenge))
            {
                throw new CryptographicException("app-lock.key-refused");
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new CryptographicException("app-lock.key-refused", exception);
        }
    }

    private static void CheckAuthenticatorData(byte[] authData)
    {
        // The RP id hash must equal the SHA-256 of the fixed host name, which ties credentials to
        // this relying party.
        var tenant = SHA256.HashData(Encoding.UTF8.GetBytes("backup.galbera.local"));
        if (!CryptographicOperations.FixedTimeEquals(authData.AsSpan(0, 32), tenant))
        {
            throw new CryptographicException("app-lock.key-refused");
        }
        // Both the user-present and user-verified bits must be set.
        if ((authData[32] & UserPresent) == 0 || (authData[32] & UserVerified) == 0)
        {
            throw new CryptographicException("app-lock.key-unverified");
        }
    }

    /// <summary>
    /// Reads the authenticator's COSE_Key and converts it to the
    /// SubjectPublicKeyInfo form .NET imports, with the matching COSE algorithm.
    /// </summary>
    private static (byte[] KeyBytes, int Algorithm) ReadCoseKey(ReadOnlyMemory<byte> data)
    {
        var map = new Dictionary<long, object>();
        try
        {
            // Several root values are allowed so that data after the key, such as extensions, does
            // not fail the read. Only the first map is read.
            var reader = new CborReader(data, CborConformanceMode.Lax, allowMultipleRootLevelValues: true);
            var entries = reader.ReadStartMap();
            for (var i = 0; entries is null ? reader.PeekState() != CborReaderState.EndMap : i < entries; i++)
            {
                // Keys must be integers. Values other than integers and byte strings are skipped
                // and stored as a placeholder that matches no check below.
                map[reader.ReadInt64()] = reader.PeekState() switch
                {
                    CborReaderState.UnsignedInteger or CborReaderState.NegativeInteger => reader.ReadInt64(),
                    CborReaderState.ByteString => reader.ReadByteString()!,
                    _ => Skip(reader),
                };
            }
        }
        catch (Exception exception) when (exception is CborContentException or InvalidOperationException or OverflowException)
        {
            throw new CryptographicException("app-lock.key-invalid", exception);
        }

        // A missing kty or alg reads as 0, which matches neither accepted key form.
        var kty = map.GetValueOrDefault(1L) is long value2 ? value2 : 0L;
        var algorithm = map.GetValueOrDefault(3L) is long value ? value : 0L;

        // COSE EC2 key (kty 2) on P-256 (crv 1), with 32-byte coordinates.
        if (kty == 2 && algorithm == Es256
            && map.GetValueOrDefault(-1L) is long curve && curve == 1
            && map.GetValueOrDefault(-2L) is byte[] x && x.Length == 32
            && map.GetValueOrDefault(-3L) is byte[] y && y.Length == 32)
        {
            using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
            return (ecdsa.ExportSubjectPublicKeyInfo(), Es256);
        }
        // COSE RSA key (kty 3). A modulus under 256 bytes, that is 2048 bits, is refused.
        if (kty == 3 && algorithm == Rs256
            && map.GetValueOrDefault(-1L) is byte[] modulus && modulus.Length >= 256
            && map.GetValueOrDefault(-2L) is byte[] exponent)
        {
            using var rsa = RSA.Create(new RSAParameters { Modulus = modulus, Exponent = exponent });
            return (rsa.ExportSubjectPublicKeyInfo(), Rs256);
        }
        throw new CryptographicException("app-lock.key-algorithm");
    }

    private static object Skip(CborReader reader)
    {
        reader.SkipValue();
        return string.Empty;
    }

    private static bool VerifyEc(byte[] publicKey, byte[] data, byte[] signature)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
        // ES256 assertion signatures are DER-encoded, not the fixed-width form .NET assumes by
        // default.
        return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    private static bool VerifyRsa(byte[] publicKey, byte[] data, byte[] signature)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(publicKey, out _);
        return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Big-endian, matching how authenticator data stores the counter.
    /// </summary>
    private static uint ReadUInt32(byte[] data, int offset) =>
        ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
}
