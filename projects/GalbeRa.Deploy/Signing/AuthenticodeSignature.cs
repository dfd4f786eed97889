using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace GalbeRa.Deploy.Signing;

/// <summary>
/// Verdict de la vérification Authenticode : la console doit distinguer
/// "fichier modifié après signature" de "signature expirée".
/// </summary>
public enum SignatureStatus
{
    /// <summary>Signature valide, chaîne de confiance complète.</summary>
    Valid,

    /// <summary>Fichier non signé (code de retour spécifique WinVerifyTrust).</summary>
    NotSigned,

    /// <summary>Hash recalculé ≠ hash dans la signature : fichier modifié après signature.</summary>
    HashMismatch,

    /// <summary>Chaîne non ancrée dans une racine de poste.</summary>
    NotTrusted,

    /// <summary>Certificat de signature expiré ou pas encore valide.</summary>
    Expired,

    /// <summary>Certificat révoqué.</summary>
    Revoked,

    /// <summary>Autre HRESULT de WinVerifyTrust : détail dans <c>ErrorCode</c>.</summary>
    Error
}

/// <summary>
/// Vérification Authenticode d'un fichier via WinTrust/Crypt32 (Windows uniquement).
/// </summary>
/// <remarks>
/// WinVerifyTrust avec contrôle de révocation de toute la chaîne hors racine : un
/// certificat révoqué rend <see cref="SignatureStatus.Revoked"/>, une révocation
/// invérifiable (CRL/OCSP injoignable) un refus <see cref="SignatureStatus.Error"/>.
/// On lit en plus le certificat signataire dans le SignedCms et son
/// horodatage, pour que la console TECH puisse les afficher.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed record AuthenticodeSignature
{
    private const string Rfc3161TimestampOid = "1.3.6.1.4.1.311.3.3.1";
    private const string CounterSignatureOid = "1.2.840.113549.1.9.6";
    private const string SigningTimeOid = "1.2.840.113549.1.9.5";

    public required SignatureStatus Status { get; init; }

    /// <summary>HRESULT brut de WinVerifyTrust (0 = valide), pour les lignes d'audit.</summary>
    public required int ErrorCode { get; init; }

    public X509Certificate2? Signer { get; init; }

    public DateTimeOffset? Timestamp { get; init; }

    public bool IsTimestamped => Timestamp is not null;

    public string? SignerName => Signer?.GetNameInfo(X509NameType.SimpleName, forIssuer: false);

    public string? SignerIssuer => Signer?.GetNameInfo(X509NameType.SimpleName, forIssuer: true);

    public bool IsValid => Status == SignatureStatus.Valid;

    public string Description => Status switch
    {
        SignatureStatus.Valid => "valide",
        SignatureStatus.NotSigned => "absente (fichier non signé)",
        SignatureStatus.HashMismatch => "invalide : fichier modifié après la signature",
        SignatureStatus.NotTrusted => "non approuvée : chaîne de certificats inconnue sur ce poste",
        SignatureStatus.Expired => "invalide : certificat expiré (signature non horodatée ?)",
        SignatureStatus.Revoked => "invalide : certificat révoqué",
        _ => $"invalide (code 0x{ErrorCode:X8})"
    };

    /// <param name="path">Fichier signé à vérifier.</param>
    /// <exception cref="FileNotFoundException">Le fichier n'existe pas : rien à vérifier.</exception>
    public static AuthenticodeSignature Verify(string path)
    {
        string fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("Fichier introuvable.", fullPath);
        }

        int hrResult = VerifyTrust(fullPath);
        SignatureStatus status = hrResult switch
        {
            0 => SignatureStatus.Valid,                                   // S_OK
            unchecked((int)0x800B0100) => SignatureStatus.NotSigned,      // TRUST_E_NOSIGNATURE
            unchecked((int)0x800B0003) => SignatureStatus.NotSigned,      // TRUST_E_SUBJECT_FORM_UNKNOWN
            unchecked((int)0x80096010) => SignatureStatus.HashMismatch,   // TRUST_E_BAD_DIGEST
            unchecked((int)0x800B0101) => SignatureStatus.Expired,        // CERT_E_EXPIRED
            unchecked((int)0x800B0109) => SignatureStatus.NotTrusted,     // CERT_E_UNTRUSTEDROOT
            unchecked((int)0x800B010A) => SignatureStatus.NotTrusted,     // CERT_E_CHAINING
            unchecked((int)0x800B010C) => SignatureStatus.Revoked,        // CERT_E_REVOKED
            _ => SignatureStatus.Error
        };

        // Lecture du signataire hors verdict : la console TECH et l'audit ont
        // toujours besoin du certificat, même sur une signature rejetée.
        X509Certificate2? signer;
        DateTimeOffset? timestamp;
        (signer, timestamp) = status == SignatureStatus.NotSigned
            ? (null, null)
            : ReadSignerInfo(fullPath);

        return new AuthenticodeSignature
        {
            Status = status,
            ErrorCode = hrResult,
            Signer = signer,
            Timestamp = timestamp
        };
    }

    private static unsafe int VerifyTrust(string path)
    {
        Guid actionId = AuthenticodeNative.GenericVerifyV2; // copie mutable : P/Invoke exige une adresse

        fixed (char* pathPtr = path)
        {
            AuthenticodeNative.WintrustFileInfo fileInfo = new()
            {
                StructSize = (uint)sizeof(AuthenticodeNative.WintrustFileInfo),
                FilePath = pathPtr
            };

            AuthenticodeNative.WintrustData trustData = new()
            {
                StructSize = (uint)sizeof(AuthenticodeNative.WintrustData),
                UiChoice = 2,          // WTD_UI_NONE
                RevocationChecks = 1,  // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1,       // WTD_CHOICE_FILE
                File = &fileInfo,
                StateAction = 1,       // WTD_STATEACTION_VERIFY
                ProviderFlags = 0x80   // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };

            // -1 : INVALID_HANDLE_VALUE, aucune fenêtre parente.
            int result = AuthenticodeNative.WinVerifyTrust(-1, &actionId, &trustData);

            // Fermeture du contexte VERIFY (WTD_STATEACTION_CLOSE) : libère l'état du provider.
            trustData.StateAction = 2;
            AuthenticodeNative.WinVerifyTrust(-1, &actionId, &trustData);

            return result;
        }
    }

    /// <summary>
    /// WinVerifyTrust ne remonte pas le signataire au consommateur ; on relit
    /// celui d'origine (non filtré par une store approuvée — la console TECH
    /// doit pouvoir afficher pourquoi la signature a été rejetée) et l'horodatage
    /// embarqué : attribut SPC RFC 3161 unsigned sur le SignerInfo, ou contre-signature PKCS9.
    /// </summary>
    private static unsafe (X509Certificate2? Signer, DateTimeOffset? Timestamp)
        ReadSignerInfo(string path)
    {
        nint storeHandle = nint.Zero;
        nint msgHandle = nint.Zero;

        try
        {
            fixed (char* pathPtr = path)
            {
                if (!AuthenticodeNative.CryptQueryObject(
                        1,      // CERT_QUERY_OBJECT_FILE
                        pathPtr,
                        1024,   // CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED
                        2,      // CERT_QUERY_FORMAT_FLAG_BINARY
                        0,
                        out _,
                        out _,
                        out _,
                        out storeHandle,
                        out msgHandle,
                        out _))
                {
                    return (null, null); // pas de signature CMS : pas de signataire à afficher
                }

                uint cbData = 0;
                // 29 : CMSG_ENCODED_MESSAGE
                if (!AuthenticodeNative.CryptMsgGetParam(msgHandle, 29, 0, null, ref cbData))
                {
                    return (null, null);
                }

                byte[] encodedContent = new byte[cbData];
                fixed (byte* cmsPtr = encodedContent)
                {
                    if (!AuthenticodeNative.CryptMsgGetParam(msgHandle, 29, 0, cmsPtr, ref cbData))
                    {
                        return (null, null);
                    }
                }

                SignedCms cms = new();
                cms.Decode(encodedContent.AsSpan(0, (int)cbData));

                if (cms.SignerInfos.Count == 0)
                {
                    return (null, null);
                }

                SignerInfo signerInfo = cms.SignerInfos[0];
                X509Certificate2? certificate = signerInfo.Certificate;
                X509Certificate2? signer = certificate is null
                    ? null
                    : new X509Certificate2(certificate);

                return (signer, ReadTimestamp(signerInfo));
            }
        }
        catch (CryptographicException)
        {
            // Le verdict WinVerifyTrust fait autorité ; l'affichage du
            // signataire reste optionnel et ne doit pas le remettre en cause.
            return (null, null);
        }
        finally
        {
            if (msgHandle != 0)
            {
                AuthenticodeNative.CryptMsgClose(msgHandle);
            }

            if (storeHandle != 0)
            {
                AuthenticodeNative.CertCloseStore(storeHandle, 0);
            }
        }
    }

    /// <summary>
    /// Horodatage de la signature : jeton RFC 3161 en attribut unsigned sur le SignerInfo
    /// (OID SPC_RFC3161_OBJID), ou heure de signature d'une contre-signature PKCS9.
    /// </summary>
    private static DateTimeOffset? ReadTimestamp(SignerInfo signerInfo)
    {
        foreach (CryptographicAttributeObject attribute in signerInfo.UnsignedAttributes)
        {
            if (attribute.Oid.Value != Rfc3161TimestampOid)
            {
                continue;
            }

            foreach (AsnEncodedData value in attribute.Values)
            {
                if (Rfc3161TimestampToken.TryDecode(value.RawData, out Rfc3161TimestampToken? token, out _))
                {
                    return token.TokenInfo.Timestamp;
                }
            }
        }

        foreach (SignerInfo counterSigner in signerInfo.CounterSignerInfos)
        {
            foreach (CryptographicAttributeObject attribute in counterSigner.SignedAttributes)
            {
                if (attribute.Oid.Value == SigningTimeOid && attribute.Values.Count > 0)
                {
                    return new Pkcs9SigningTime(attribute.Values[0].RawData).SigningTime;
                }
            }
        }

        // Contre-signature présente mais date non lisible : MinValue signale un
        // horodatage sans date affichable ; aucune contre-signature : null.
        return signerInfo.UnsignedAttributes.Cast<CryptographicAttributeObject>()
                   .Any(attribute => attribute.Oid.Value == CounterSignatureOid)
            ? DateTimeOffset.MinValue
            : null;
    }
}
