/*
 * Declares the enums and the retention record that describe a backup job. Alias members share the
 * value of the member they name, so a parsed alias behaves exactly like that member.
 */
namespace GalbeRa.Backup.Domain.Jobs;

public enum BackupMode
{
    Auto,
    Incremental,
    Full,
}

public enum BackupSourceKind
{
    Files,
    Volume,
    BareMetal,
    Application,
    HyperVVm,
    // Names the job commands and modules use: the wire value of JobDto.SourceKind is parsed by name.
    Applications = Application, DrivesBitmap = Volume, SystemImage = BareMetal,
}

/// <summary>
/// Client, Gcm and ContentAndContext all equal ClientSide, so only two distinct modes exist.
/// </summary>
public enum EncryptionMode { None, ClientSide, Client = ClientSide, Gcm = ClientSide, ContentAndContext = ClientSide }

public sealed record RetentionPolicy
{
    public static RetentionPolicy KeepAll { get; } = new();

    public int? KeepLast { get; init; }
    public int? KeepHourly { get; init; }
    public int? KeepDaily { get; init; }
    public int? KeepWeekly { get; init; }
    public int? KeepMonthly { get; init; }
    public int? KeepYearly { get; init; }

    /// <summary>
    /// Null, zero and negative counts all mean unset. For example, KeepDaily 0 with KeepLast -1
    /// gives true, and KeepWeekly 4 gives false.
    /// </summary>
    public bool KeepsEverything =>
        !(KeepLast is > 0 || KeepHourly is > 0 || KeepDaily is > 0
        || KeepWeekly is > 0 || KeepMonthly is > 0 || KeepYearly is > 0);
}
