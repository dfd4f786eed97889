namespace GalbeRa.Backup.Modules.Pbs.Crypto;

public sealed partial class CryptConfig
{
    /// <summary>
    /// A fingerprint in PBS' text form: each byte as two lowercase hexadecimal
    /// digits, joined by colons (<c>aa:bb:cc…</c>).
    /// </summary>
    public static string FormatFingerprint(byte[] fingerprint)
    {
        ArgumentNullException.ThrowIfNull(fingerprint);
        // Invariant culture and "x2" give two lowercase digits per byte; an empty array gives an
        // empty string.
        return string.Join(':', fingerprint.Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
    }
}
