using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalbeRa.Backup.Contracts;

/// <summary>Réglages du verrouillage applicatif (RG 8.4/8.5). Mot de passe jamais ici en clair.</summary>
public sealed record AppLockSettingsDto(
    bool Enabled,
    bool Password,
    bool HasPassword,
    string? PasswordSetBy,
    DateTimeOffset? PasswordSetUtc,
    bool Fido2,
    bool Hello,
    bool Piv,
    string Mode,
    bool Administrators,
    bool Operators,
    bool OnOpen,
    bool IdleEnabled,
    int IdleMinutes,
    bool SensitiveActions,
    bool RecoveryPending,
    IReadOnlyList<AppLockCredentialDto> Credentials);

/// <summary>
/// Écriture des réglages : le mot de passe passe à part (champ d'entrée, jamais affiché, RG 8.5) ;
/// les identifiants (Fido2/Hello/Piv) ne sont jamais posés ici mais par leurs échanges de
/// vérification dédiés.
/// </summary>
public sealed record AppLockSaveRequest(AppLockSettingsDto Settings, string? NewPassword)
{
    /// <summary>
    /// NewPassword is left out, so logging the request never prints the password.
    /// </summary>
    public override string ToString() => $"AppLockSaveRequest {{ Settings = {Settings} }}";
}

public sealed record IdRequestDto(Guid Id);

/// <summary>Clé de service exportée chiffrée pour un maître de recouvrement (RG 8.2).</summary>
public sealed record ServiceKeyMasterCopy(string MasterFingerprint, string Wrapped)
{
    /// <summary>Ouvre la copie avec la clé privée du maître (PEM chiffré) + phrase.</summary>
    public byte[] Open(string privateKeyPem, string passphrase)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromEncryptedPem(privateKeyPem, passphrase);
        // Wrapped is Base64 (FormatException otherwise), and the padding must be OAEP with
        // SHA-256, as used when wrapping.
        return rsa.Decrypt(Convert.FromBase64String(Wrapped), RSAEncryptionPadding.OaepSHA256);
    }
}

/// <summary>État de la clé du coffre : `Readable` est le signal déclencheur (RG 8.2).</summary>
public sealed record ServiceKeyStatusDto(bool Readable, bool RecoveryPending, string? MasterFingerprint);

/// <summary>
/// Le code de reprise imprimable (RG 8.2) : la clé du coffre elle‑même (32 octets), en Base32‑Crockford
/// par groupes de 4, suivie de 2 caractères de somme de contrôle SHA‑256
/// (52 caractères de clé + 2 de contrôle, sans I/L/O/U).
/// </summary>
public static class RecoveryCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int KeyLength = 32;
    private const int KeyCharacters = 52;

    /// <summary>Formate la clé : 14 groupes séparés par des tirets, le dernier (2 caractères) étant la somme de contrôle.</summary>
    public static string Format(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeyLength)
        {
            throw new ArgumentException("The key of the service has 32 bytes.", nameof(key));
        }

        // Example: 32 bytes are 256 bits, giving 51 full characters plus 1 leftover bit in a 52nd,
        // then 2 control characters for 54 in all.
        var text = Encode(key) + Control(key);
        // (54 + 3) / 4 = 14 groups: 13 of four characters and a last one of two.
        return string.Join('-', Enumerable.Range(0, (text.Length + 3) / 4).Select(
            i => text.Substring(i * 4, Math.Min(4, text.Length - i * 4))));
    }

    /// <summary>
    /// Relit un code saisi : minuscules tolérées, tirets, points, points médians et espaces ignorés,
    /// I/L relus 1 et O relu 0, la somme de contrôle vérifiée. `null` si le code est inexploitable.
    /// </summary>
    public static byte[]? Parse(string text)
    {
        var builder = new StringBuilder();
        foreach (var c in (text ?? string.Empty).ToUpperInvariant())
        {
            // Lowercase was already raised, so 'i', 'l' and 'o' are read as 1, 1 and 0. 'U' is
            // outside the alphabet and makes the code invalid.
            var map = c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => c,
            };
            if (Alphabet.Contains(map, StringComparison.Ordinal))
            {
                builder.Append(map);
            }
            else if (!char.IsWhiteSpace(c) && c != '-' && c != '.' && c != '\u00B7')
            {
                return null;
            }
        }

        // Separators may appear anywhere; only the count of 54 alphabet characters matters.
        if (builder.Length != KeyCharacters + 2)
        {
            return null;
        }

        // The checksum is compared against the decoded key, not against the text, so any spelling
        // that decodes to the same key passes.
        var key = Decode(builder.ToString(0, KeyCharacters));
        return string.Equals(Control(key), builder.ToString(KeyCharacters, 2), StringComparison.Ordinal)
            ? key
            : null;
    }

    /// <summary>Contrôle sur la clé entière : SHA‑256, 10 premiers bits sur 2 caractères.</summary>
    private static string Control(ReadOnlySpan<byte> key)
    {
        var hash = SHA256.HashData(key);
        // The value holds 10 bits (0 to 1023): all of hash[0] and the top 2 bits of hash[1]. It is
        // split into two 5-bit characters.
        var value = (hash[0] << 2) | (hash[1] >> 6);
        return new string(new[] { Alphabet[value >> 5], Alphabet[value & 31] });
    }

    /// <summary>Encode à 5 bits par caractère, le reste complété à droite par des 0.</summary>
    private static string Encode(ReadOnlySpan<byte> data)
    {
        var builder = new StringBuilder();
        var buffer = 0;
        var count = 0;
        foreach (var b in data)
        {
            // Only the low count bits (always under 13) are ever read, so bits pushed out of the
            // int do not matter.
            buffer = (buffer << 8) | b;
            count += 8;
            while (count >= 5)
            {
                builder.Append(Alphabet[(buffer >> (count - 5)) & 31]);
                count -= 5;
            }
        }

        if (count > 0)
        {
            // For a 32-byte key, count is 1 here: one data bit followed by four zero bits.
            builder.Append(Alphabet[(buffer << (5 - count)) & 31]);
        }

        return builder.ToString();
    }

    /// <summary>Reconstruit les 32 octets de la clé depuis le texte de 52 caractères.</summary>
    private static byte[] Decode(string text)
    {
        var result = new byte[KeyLength];
        var buffer = 0;
        var count = 0;
        var filled = 0;
        foreach (var c in text)
        {
            // Parse keeps only alphabet characters, so IndexOf never returns -1 here.
            buffer = (buffer << 5) | Alphabet.IndexOf(c, StringComparison.Ordinal);
            count += 5;
            // 52 × 5 = 260 bits. The filled guard drops the last 4 bits, which are padding.
            if (count >= 8 && filled < KeyLength)
            {
                result[filled++] = (byte)(buffer >> (count - 8));
                count -= 8;
            }
        }

        return result;
    }
}
