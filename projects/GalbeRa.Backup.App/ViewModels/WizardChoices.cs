using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.AppAware.Contracts;
using GalbeRa.Backup.Modules.Images.Contracts;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>A volume to include, with its size and usage so choosing the right one needs no guessing.</summary>
public sealed partial class VolumeChoice(LocalVolumeDto volume, bool isChecked, Action changed) : ObservableObject
{
    [ObservableProperty]
    public partial bool IsChecked { get; set; } = isChecked;

    public LocalVolumeDto Volume => volume;

    public string Root => volume.Root;

    /// <summary>
    /// The trailing backslash is trimmed ("C:\" shows as "C:"), and any label follows after two
    /// spaces.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(volume.Label)
        ? volume.Root.TrimEnd('\\')
        : $"{volume.Root.TrimEnd('\\')}  {volume.Label}";

    public string FileSystem => volume.FileSystem;

    public bool IsSystem => volume.IsSystem;

    public string SizeText => RunPresentation.Size(volume.Size);

    /// <summary>
    /// Clamped at zero so a Free value larger than Size never yields negative usage.
    /// </summary>
    public long Used => Math.Max(0, volume.Size - volume.Free);

    /// <summary>
    /// A zero size shows 0% instead of dividing by zero. For example, 250 used of 1000 rounds to
    /// 25.
    /// </summary>
    public double UsedPercent => volume.Size > 0 ? Math.Round(Used * 100.0 / volume.Size) : 0;

    public string UsedText => string.Format(System.Globalization.CultureInfo.CurrentCulture,
        Resources.Strings.Volume_UsedPercent, UsedPercent);

    /// <summary>
    /// Lets the owner recount the selection on every toggle.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => changed();
}

/// <summary>An application item to back up alongside the images, with its medium and its instances.</summary>
public sealed partial class AppChoice(ApplicationItemDto item, bool isChecked, Action changed) : ObservableObject
{
    [ObservableProperty]
    public partial bool IsChecked { get; set; } = isChecked;

    public ApplicationItemDto Item => item;

    public string Source => item.Source;

    public string Name => item.Name;

    /// <summary>Where the instance runs, in plain words rather than a provider code.</summary>
    public string Where => AppText.Where(item);

    public string Detail => AppText.Detail(item);

    /// <summary>
    /// An unknown size shows as empty text rather than zero.
    /// </summary>
    public string SizeText => item.Size is { } size ? RunPresentation.Size(size) : string.Empty;

    public string Glyph => AppText.Glyph(item.Kind);

    partial void OnIsCheckedChanged(bool value) => changed();
}

/// <summary>The applications of one kind, grouped in the picker under their own heading.</summary>
public sealed class AppGroup(string kind, IEnumerable<AppChoice> items)
{
    public string Kind => kind;

    public string Title => AppText.KindName(kind);

    public System.Collections.ObjectModel.ObservableCollection<AppChoice> Items { get; } = new(items);
}

/// <summary>The application wording the pickers share, so Hyper-V and SQL Server read alike wherever chosen.</summary>
public static class AppText
{
    /// <summary>The provider's own name for a kind; SQL Server keeps its product spelling and Hyper-V its own.</summary>
    public static string KindName(string kind) => kind switch
    {
        "SqlServer" => "SQL Server",
        "HyperV" => "Hyper-V",
        "ActiveDirectory" => "Active Directory",
        _ => kind
    };

    /// <summary>
    /// Kinds without their own glyph share a generic one.
    /// </summary>
    public static string Glyph(string kind) => kind switch
    {
        "SqlServer" => "\uE8F1",
        "HyperV" => "\uE7F4",
        "ActiveDirectory" => "\uE716",
        _ => "\uE74C"
    };

    public static string Where(ApplicationItemDto item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The SQL detail begins with the instance, so the text before the first " · " says where
        // it runs. Other kinds have no location text.
        return item.Kind switch
        {
            "SqlServer" => item.Detail.Split(" · ")[0],
            "HyperV" => Resources.Strings.App_VirtualMachine,
            "ActiveDirectory" => Resources.Strings.App_DomainController,
            _ => string.Empty
        };
    }

    /// <summary>The state and recovery model read as words.</summary>
    public static string Detail(ApplicationItemDto item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // SQL builds its detail as "instance · state · recovery".
        return item.Kind == "SqlServer" && item.Detail.Split(" · ") is [_, var state, var recovery]
            ? $"{SqlState(state)} · {SqlRecovery(recovery)}"
            : item.Detail;
    }

    /// <summary>
    /// The same SQL detail when it describes the copy data taken rather than the database being usable.
    /// </summary>
    public static string SnapshotDetail(ApplicationItemDto item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // This detail has two parts. The state passes through as is, and only the recovery model
        // is translated.
        return item.Kind == "SqlServer" && item.Detail.Split(" · ") is [var state, var recovery]
            ? $"{state} · {SqlRecovery(recovery)}"
            : item.Detail;
    }

    /// <summary>
    /// Unrecognised state codes are shown as received.
    /// </summary>
    private static string SqlState(string state) => state switch
    {
        "ONLINE" => Resources.Strings.Sql_Online,
        "OFFLINE" => Resources.Strings.Sql_Offline,
        "RESTORING" or "RECOVERING" or "RECOVERY_PENDING" => Resources.Strings.Sql_Restoring,
        _ => state
    };

    /// <summary>
    /// Unrecognised recovery models are shown as received.
    /// </summary>
    private static string SqlRecovery(string recovery) => recovery switch
    {
        "FULL" => Resources.Strings.Sql_RecoveryFull,
        "SIMPLE" => Resources.Strings.Sql_RecoverySimple,
        "BULK_LOGGED" => Resources.Strings.Sql_RecoveryBulkLogged,
        _ => recovery
    };
}
