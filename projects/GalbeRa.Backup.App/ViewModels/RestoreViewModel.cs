using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.AppAware.Contracts;
using GalbeRa.Backup.Modules.Files.Contracts;
using GalbeRa.Backup.Modules.Images.Contracts;
using GalbeRa.Backup.Modules.Pbs.Contracts;
using GalbeRa.Backup.Modules.Scheduling.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// The restore page: a job, the calendar of its snapshots, then what the snapshot holds for the job's kind: the
/// archive tree of a files job (browsed folder by folder, searched, a file previewed, opened or saved), the volume
/// images of a volume job, or the application items of an applications job. A locked key is unlocked with its
/// passphrase first. The restore is started, followed until it ends, and can be cancelled.
/// </summary>
public sealed partial class RestoreViewModel : ServicePageViewModel
{
    /// <summary>
    /// Text previews read at most 64 KiB; images are read up to the module's maximum so they can be
    /// shown whole.
    /// </summary>
    private const int PreviewBytes = 64 * 1024;
    private static readonly TimeSpan FollowInterval = TimeSpan.FromSeconds(1);
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".ico" };

    private readonly IServiceCommands _commands;
    private readonly IDesktopServices _desktop;
    private readonly TimeProvider _time;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IConfirmService? _confirm;
    /// <summary>
    /// All snapshots of the open job, latest first.
    /// </summary>
    private List<SnapshotRow> _snapshots = [];
    /// <summary>
    /// The status command of the restore being followed; null when none is followed.
    /// </summary>
    private string? _following;
    /// <summary>
    /// Set while OpenJobAsync assigns SelectedSnapshot itself, so OnSelectedSnapshotChanged starts
    /// no second read.
    /// </summary>
    private bool _openingJob;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Kind), nameof(IsFilesKind), nameof(IsVolumeKind), nameof(IsApplicationKind), nameof(HasModes))]
    private JobDto? _selectedJob;

    [ObservableProperty]
    private bool _needsUnlock;

    [ObservableProperty]
    private string? _keyText;

    [ObservableProperty]
    private string _passphrase = string.Empty;

    [ObservableProperty]
    private DateTime _month;

    [ObservableProperty]
    private DateTime? _selectedDate;

    [ObservableProperty]
    private SnapshotRow? _selectedSnapshot;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _searchNote;

    [ObservableProperty]
    private string? _previewName;

    [ObservableProperty]
    private string? _previewText;

    [ObservableProperty]
    private byte[]? _previewImage;

    [ObservableProperty]
    private VolumeImageRow? _selectedVolume;

    [ObservableProperty]
    private AppImageRow? _selectedApplication;

    [ObservableProperty]
    private Choice<string> _mode;

    [ObservableProperty]
    private string _destination = string.Empty;

    [ObservableProperty]
    private string _confirmation = string.Empty;

    [ObservableProperty]
    private Choice<string> _onConflict;

    [ObservableProperty]
    private bool _restorePermissions = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelRestoreCommand))]
    private bool _isRestoring;

    [ObservableProperty]
    private string? _restoreState;

    [ObservableProperty]
    private string? _restoreProgress;

    [ObservableProperty]
    private string? _restoreMessage;

    public RestoreViewModel(IServiceCommands commands, IDesktopServices desktop, TimeProvider? time,
        Func<TimeSpan, CancellationToken, Task>? delay, IConfirmService? confirm)
    {
        _commands = commands;
        _desktop = desktop;
        _time = time ?? TimeProvider.System;
        _delay = delay ?? Task.Delay;
        _confirm = confirm;
        _onConflict = Conflicts[0];
        // With no job chosen, Modes holds a single empty choice.
        _mode = Modes[0];
        var today = _time.GetLocalNow().Date;
        // Month always holds the first day of a month; FillCalendar counts from it.
        _month = new DateTime(today.Year, today.Month, 1);
        FillCalendar();
    }

    public override string Title => Strings.Page_Restore;

    public override string RailTitle => Strings.Rail_Restore;

    // Segoe Fluent "History".
    public override string Glyph => "\uE81C";

    public ObservableCollection<JobDto> Jobs { get; } = [];

    /// <summary>The reading of the job or snapshot chosen last, running or done.</summary>
    public Task Opening { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Any unknown source kind is treated as a files job.
    /// </summary>
    public RecoveryKind Kind => SelectedJob?.SourceKind switch
    {
        "DrivesBitmap" or "Volume" or "SystemImage" or "BareMetal" => RecoveryKind.Volume,
        "Applications" or "Application" or "HyperVVm" => RecoveryKind.Application,
        _ => RecoveryKind.Files,
    };

    public bool IsFilesKind => SelectedJob is not null && Kind == RecoveryKind.Files;
    public bool IsVolumeKind => SelectedJob is not null && Kind == RecoveryKind.Volume;
    public bool IsApplicationKind => SelectedJob is not null && Kind == RecoveryKind.Application;
    public bool HasModes => IsVolumeKind || IsApplicationKind;

    public string MonthText => Month.ToString("Y", CultureInfo.CurrentCulture);

    /// <summary>Six weeks from the first day of the week holding the first of <see cref="Month"/>.</summary>
    public ObservableCollection<CalendarDay> Days { get; } = [];

    /// <summary>The snapshots of <see cref="SelectedDate"/>, latest first.</summary>
    public ObservableCollection<SnapshotRow> DaySnapshots { get; } = [];

    /// <summary>The top of the snapshot's archive, each folder read when expanded.</summary>
    public ObservableCollection<ArchiveNode> Tree { get; } = [];

    public ObservableCollection<SearchRow> SearchResults { get; } = [];

    public ObservableCollection<VolumeImageRow> Volumes { get; } = [];

    public ObservableCollection<AppImageRow> Applications { get; } = [];

    public IReadOnlyList<Choice<string>> Conflicts { get; } =
    [
        new("KeepBoth", Strings.Restore_KeepBoth), new("Overwrite", Strings.Restore_Overwrite), new("Skip", Strings.Restore_Skip),
    ];

    /// <summary>How a volume or an application comes back, for the job's kind.</summary>
    public IReadOnlyList<Choice<string>> Modes => Kind switch
    {
        RecoveryKind.Volume => [new("VirtualDisk", Strings.Restore_ModeVirtualDisk), new("Volume", Strings.Restore_ModeVolume)],
        RecoveryKind.Application => [new("Replace", Strings.Restore_ModeReplace), new("NewName", Strings.Restore_ModeNewName), new("Folder", Strings.Restore_ModeFolder)],
        _ => [new(string.Empty, string.Empty)],
    };

    public override Task ActivateAsync() => LoadAsync();

    /// <summary>Reads the jobs, keeping the chosen one.</summary>
    public Task LoadAsync() => RunAsync(async () =>
    {
        var result = await _commands.SendAsync<List<JobSummaryDto>>(SchedulingCommands.ListJobs);
        if (result.Value is { } jobs)
        {
            var kept = SelectedJob?.Id;
            Jobs.Clear();
            foreach (var summary in jobs)
                Jobs.Add(summary.Job);
            // Only a different instance is assigned, which reopens the job through
            // OnSelectedJobChanged. A job no longer listed stays selected.
            if (kept is not null && Jobs.FirstOrDefault(j => j.Id == kept) is { } job && !ReferenceEquals(job, SelectedJob))
                SelectedJob = job;
        }
        return result.Error;
    });

    /// <summary>Opens a job: its key's state, then its snapshots, the latest selected.</summary>
    public Task OpenJobAsync() => RunAsync(async () =>
    {
        // Everything shown for the previous job is cleared before anything is read.
        ClearSnapshot();
        _snapshots = [];
        _openingJob = true;
        SelectedSnapshot = null;
        _openingJob = false;
        SelectedDate = null;
        NeedsUnlock = false;
        KeyText = null;
        if (SelectedJob is not { } job)
        {
            FillCalendar();
            return null;
        }
        var state = await _commands.SendAsync<KeyLockStateDto>("pbs.keys.lock-state", new KeyLockRequest(job.Id));
        // The job may have changed during the await; a stale answer is dropped.
        if (job != SelectedJob)
            return null;
        // Only an encrypted key that is still locked stops here. A missing lock state goes on to
        // list snapshots.
        if (state.Value is { Encrypted: true, Unlocked: false } locked)
        {
            NeedsUnlock = true;
            KeyText = string.Format(CultureInfo.CurrentCulture, Strings.Restore_KeyLocked, locked.KeyName, locked.Fingerprint);
            FillCalendar();
            return null;
        }
        var result = await _commands.SendAsync<List<SnapshotDto>>(FilesCommands.ListSnapshots, new SnapshotListRequest(job.Id));
        if (job != SelectedJob)
            return null;
        _snapshots = [.. (result.Value ?? []).OrderByDescending(s => s.TimeUtc).Select(s => new SnapshotRow(s))];
        if (_snapshots.FirstOrDefault() is not { } latest)
        {
            FillCalendar();
            // A list error is reported before a lock-state error, and only when no snapshot came
            // back.
            return result.Error ?? state.Error;
        }
        // Setting Month refills the calendar, and setting SelectedDate fills DaySnapshots.
        Month = new DateTime(latest.Local.Year, latest.Local.Month, 1);
        SelectedDate = latest.Local.Date;
        _openingJob = true;
        SelectedSnapshot = latest;
        _openingJob = false;
        // Read here rather than through the change handler, so its error is reported by this same
        // RunAsync.
        return await ReadSnapshotAsync();
    });

    partial void OnSelectedJobChanged(JobDto? value)
    {
        // Modes is computed from Kind, so its change is raised by hand and Mode moves to the new
        // list's first choice.
        OnPropertyChanged(nameof(Modes));
        Mode = Modes[0];
        // Kept in Opening so callers can await the read.
        Opening = OpenJobAsync();
    }

    partial void OnMonthChanged(DateTime value) => FillCalendar();

    partial void OnSelectedDateChanged(DateTime? value)
    {
        DaySnapshots.Clear();
        // A null date matches no snapshot, which leaves the day list empty.
        foreach (var snapshot in _snapshots.Where(s => s.Local.Date == value))
            DaySnapshots.Add(snapshot);
        FillCalendar();
    }

    partial void OnSelectedSnapshotChanged(SnapshotRow? value)
    {
        if (!_openingJob)
            Opening = RunAsync(ReadSnapshotAsync);
    }

    /// <summary>Reads what the snapshot holds for the job's kind.</summary>
    private async Task<string?> ReadSnapshotAsync()
    {
        ClearSnapshot();
        if (SelectedJob is not { } job || SelectedSnapshot is not { } snapshot)
            return null;
        switch (Kind)
        {
            case RecoveryKind.Files:
                // An empty path browses the archive's top.
                var top = await _commands.SendAsync<BrowseResult>(FilesCommands.Browse, new BrowseRequest(job.Id, snapshot.Snapshot.Snapshot, string.Empty));
                foreach (var entry in top.Value?.Entries ?? [])
                    Tree.Add(new ArchiveNode(entry, null, LoadFolderAsync));
                return top.Error;
            case RecoveryKind.Volume:
                var volumes = await _commands.SendAsync<List<VolumeImageDto>>(ImagesCommands.ListImages, new ImageListRequest(job.Id, snapshot.Snapshot.Snapshot));
                foreach (var volume in volumes.Value ?? [])
                    Volumes.Add(new VolumeImageRow(volume));
                return volumes.Error;
            // Covers the Application kind.
            default:
                var items = await _commands.SendAsync<List<ApplicationItemDto>>(AppAwareCommands.ListItems, new AppItemsRequest(job.Id, snapshot.Snapshot.Snapshot));
                foreach (var item in items.Value ?? [])
                    Applications.Add(new AppImageRow(item));
                return items.Error;
        }
    }

    [RelayCommand]
    private async Task UnlockAsync()
    {
        if (SelectedJob is not { } job)
            return;
        var unlocked = false;
        await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<KeyUnlockResult>("pbs.keys.unlock", new KeyUnlockRequest(job.Id, Passphrase));
            // The passphrase is cleared as soon as it has been sent, whether or not it worked.
            Passphrase = string.Empty;
            if (result.Error is not null)
                return result.Error;
            unlocked = result.Value!.Unlocked;
            // A refusal with a retry time says when to try again; otherwise it reports a wrong
            // passphrase.
            return unlocked ? null : result.Value.RetryAfterUtc is { } retry
                ? string.Format(CultureInfo.CurrentCulture, Strings.Restore_UnlockPaused, RunPresentation.Moment(retry.ToLocalTime(), false))
                : ServiceCommands.Translate("pbs.key.wrong-passphrase");
        });
        if (unlocked)
            await (Opening = OpenJobAsync());
    }

    [RelayCommand]
    private void PreviousMonth() => Month = Month.AddMonths(-1);

    [RelayCommand]
    private void NextMonth() => Month = Month.AddMonths(1);

    [RelayCommand]
    private void SelectDay(CalendarDay? day)
    {
        if (day is null)
            return;
        // A day from the neighbouring month switches the calendar to that month first.
        if (!day.InMonth)
            Month = new DateTime(day.Date.Year, day.Date.Month, 1);
        SelectedDate = day.Date;
        // DaySnapshots keeps the latest-first order, so this picks the day's latest snapshot.
        if (DaySnapshots.FirstOrDefault() is { } first)
            SelectedSnapshot = first;
    }

    [RelayCommand]
    private Task SearchAsync() => RunAsync(async () =>
    {
        SearchResults.Clear();
        SearchNote = null;
        if (SelectedJob is not { } job || SelectedSnapshot is not { } snapshot || SearchText.Trim().Length == 0)
            return null;
        // At most 200 results are asked for; a cut list is flagged by SearchNote.
        var result = await _commands.SendAsync<SearchResult>(FilesCommands.Search, new SearchRequest(job.Id, snapshot.Snapshot.Snapshot, SearchText.Trim(), 200));
        foreach (var entry in result.Value?.Entries ?? [])
            SearchResults.Add(new SearchRow(entry));
        SearchNote = result.Value is { Truncated: true } ? Strings.Restore_Truncated : null;
        return result.Error;
    });

    /// <summary>Shows the start of a file: an image as such, text as text.</summary>
    [RelayCommand]
    private Task PreviewAsync(object? item) => RunAsync(async () =>
    {
        PreviewName = PreviewText = null;
        PreviewImage = null;
        if (EntryOf(item) is not { Kind: "File" } entry || SelectedJob is not { } job || SelectedSnapshot is not { } snapshot)
            return null;
        var image = ImageExtensions.Contains(Path.GetExtension(entry.Name));
        var result = await _commands.SendAsync<FileReadResult>(FilesCommands.ReadFile,
            new FileReadRequest(job.Id, snapshot.Snapshot.Snapshot, entry.Path, 0, image ? FilesModuleInfo.MaxFileReadBytes : PreviewBytes));
        if (result.Value is not { } read)
            return result.Error;
        PreviewName = read.Name;
        // An image is shown only when the whole file came back; a larger one falls to the
        // no-preview text.
        if (image && read.Size <= read.Data.Length)
            PreviewImage = read.Data;
        else
            PreviewText = Array.IndexOf(read.Data, (byte)0) < 0 && !image
                ? System.Text.Encoding.UTF8.GetString(read.Data)
                : Strings.Restore_NoPreview;
        return null;
    });

    /// <summary>Copies a file to a temporary place and opens it with its program.</summary>
    [RelayCommand]
    private Task OpenAsync(object? item) => RunAsync(async () =>
    {
        if (EntryOf(item) is not { Kind: "File" } entry)
            return null;
        // Checked first, so nothing is copied for a file that cannot be opened.
        if (!_desktop.CanOpen(entry.Name))
            return Strings.Restore_CannotOpen;
        var path = _desktop.TemporaryFilePath(entry.Name);
        var error = await DownloadAsync(entry, path);
        if (error is null)
            _desktop.OpenFile(path);
        return error;
    });

    /// <summary>Saves a copy of one file where the user chooses.</summary>
    [RelayCommand]
    private async Task SaveCopyAsync(object? item)
    {
        if (EntryOf(item) is { Kind: "File" } entry && _desktop.PickSaveFile(entry.Name) is { } path)
            await RunAsync(() => DownloadAsync(entry, path), Strings.Restore_Saved);
    }

    [RelayCommand]
    private void PickDestination()
    {
        if (_desktop.PickFolder(Destination.Length == 0 ? null : Destination) is { } folder)
            Destination = folder;
    }

    /// <summary>Starts the restore of what is chosen, then follows it until it ends.</summary>
    [RelayCommand]
    private async Task RestoreAsync()
    {
        if (SelectedJob is not { } job || SelectedSnapshot is not { } row)
            return;
        var snapshot = row.Snapshot.Snapshot;
        var destination = Destination.Trim();
        string? status = null;
        var started = await RunAsync(async () =>
        {
            switch (Kind)
            {
                case RecoveryKind.Files:
                    var keys = new List<string>();
                    int containers = 0, items = 0;
                    // Each node adds the paths checked in its branch.
                    foreach (var node in Tree)
                        node.Collect(keys, ref containers, ref items);
                    // Checked search results are added too; Distinct drops a path chosen both
                    // ways.
                    keys.AddRange(SearchResults.Where(s => s.IsChecked).Select(s => s.Entry.Path));
                    if (keys.Count == 0)
                        return Strings.Restore_NothingChosen;
                    var files = await _commands.SendAsync<RestoreStatusDto>(FilesCommands.StartRestore,
                        new RestoreStartRequest(job.Id, snapshot, [.. keys.Distinct()], destination, OnConflict.Value, RestorePermissions));
                    Show(files.Value);
                    // Remembered so the follow loop reads the status matching this kind of
                    // restore.
                    status = FilesCommands.RestoreStatus;
                    return files.Error;
                case RecoveryKind.Volume:
                    if (SelectedVolume is not { } volume)
                        return Strings.Restore_NothingChosen;
                    var image = await _commands.SendAsync<ImageRestoreStatusDto>(ImagesCommands.StartRestore,
                        new ImageRestoreRequest(job.Id, snapshot, volume.Letter, Mode.Value, destination, Confirmation.Trim()));
                    Show(image.Value);
                    status = ImagesCommands.RestoreStatus;
                    return image.Error;
                default:
                    if (SelectedApplication is not { } application)
                        return Strings.Restore_NothingChosen;
                    var app = await _commands.SendAsync<AppRestoreStatusDto>(AppAwareCommands.StartRestore,
                        new AppRestoreRequest(job.Id, snapshot, application.Item.Source, Mode.Value, destination, Confirmation.Trim()));
                    Show(app.Value);
                    status = AppAwareCommands.RestoreStatus;
                    return app.Error;
            }
        });
        // Followed only when the start succeeded.
        if (started && status is not null)
            await FollowAsync(status);
    }

    /// <summary>Stops the running restore, once confirmed.</summary>
    [RelayCommand(CanExecute = nameof(IsRestoring))]
    private async Task CancelRestoreAsync()
    {
        if (_following is not { } status || _confirm is not null
            && !await _confirm.ConfirmAsync(Strings.Restore_CancelTitle, Strings.Restore_CancelMessage, Strings.Action_CancelRun))
            return;
        // The cancel command is the status command's name with ".status" replaced by ".cancel".
        var cancel = status.Replace(".status", ".cancel", StringComparison.Ordinal);
        await RunAsync(() => _commands.ExecuteAsync(cancel), Strings.Jobs_CancelRequested);
    }

    /// <summary>Reads the restore's state every second while it runs.</summary>
    private async Task FollowAsync(string statusCommand)
    {
        _following = statusCommand;
        IsRestoring = true;
        try
        {
            while (true)
            {
                // The wait cannot be cancelled. The loop ends only on a read error or when the
                // state is no longer Running.
                await _delay(FollowInterval, CancellationToken.None);
                var error = statusCommand switch
                {
                    FilesCommands.RestoreStatus => await ReadAsync<RestoreStatusDto>(statusCommand, Show),
                    ImagesCommands.RestoreStatus => await ReadAsync<ImageRestoreStatusDto>(statusCommand, Show),
                    _ => await ReadAsync<AppRestoreStatusDto>(statusCommand, Show),
                };
                if (error is not null)
                {
                    ErrorMessage = error;
                    return;
                }
                // Any other state ends the loop, including null from a status read with no value.
                if (_runningState != "Running")
                    return;
            }
        }
        finally
        {
            // Reset even when a read throws, so the cancel command is disabled again.
            IsRestoring = false;
            _following = null;
        }
    }

    private string? _runningState;

    private async Task<string?> ReadAsync<T>(string command, Action<T?> show)
    {
        var result = await _commands.SendAsync<T>(command);
        show(result.Value);
        return result.Error;
    }

    private void Show(RestoreStatusDto? status) => Show(status?.State, status?.Message,
        status is null ? null : string.Format(CultureInfo.CurrentCulture, Strings.Restore_FilesProgress,
            status.RestoredItems, status.SkippedItems, RunPresentation.Size(status.BytesWritten), status.CurrentItem));

    private void Show(ImageRestoreStatusDto? status) => Show(status?.State, status?.Message,
        status is null ? null : Progress(status.BytesDone, status.TotalBytes, status.Output));

    private void Show(AppRestoreStatusDto? status) => Show(status?.State, status?.Message,
        status is null ? null : Progress(status.BytesDone, status.TotalBytes, status.Output));

    private void Show(string? state, string? message, string? progress)
    {
        // The raw state is kept for the Running check in FollowAsync; RestoreState holds only its
        // label.
        _runningState = state;
        RestoreState = state is null ? null : RunPresentation.StateLabel(state);
        RestoreMessage = RunPresentation.Message(message);
        RestoreProgress = progress;
    }

    private static string Progress(long done, long total, string output) => string.Format(CultureInfo.CurrentCulture,
        Strings.Restore_BytesProgress, RunPresentation.Size(done), RunPresentation.Size(total), output);

    /// <summary>Reads a whole file in pieces into <paramref name="path"/>; a partial copy is removed.</summary>
    private async Task<string?> DownloadAsync(ArchiveEntryDto entry, string path)
    {
        if (SelectedJob is not { } job || SelectedSnapshot is not { } snapshot)
            return null;
        string? error = null;
        await using (var stream = _desktop.CreateFile(path))
        {
            for (long offset = 0; ; )
            {
                var result = await _commands.SendAsync<FileReadResult>(FilesCommands.ReadFile,
                    new FileReadRequest(job.Id, snapshot.Snapshot.Snapshot, entry.Path, offset, FilesModuleInfo.MaxFileReadBytes));
                if (result.Value is not { } read)
                {
                    error = result.Error;
                    break;
                }
                await stream.WriteAsync(read.Data);
                offset += read.Data.Length;
                // An empty piece also stops the loop, so a size larger than the data delivered
                // cannot loop forever.
                if (read.Data.Length == 0 || offset >= read.Size)
                    break;
            }
        }
        if (error is not null)
            _desktop.DeleteFile(path);
        return error;
    }

    private async Task LoadFolderAsync(CheckTreeNode node)
    {
        var folder = (ArchiveNode)node;
        if (SelectedJob is not { } job || SelectedSnapshot is not { } snapshot)
            return;
        var result = await _commands.SendAsync<BrowseResult>(FilesCommands.Browse, new BrowseRequest(job.Id, snapshot.Snapshot.Snapshot, folder.Entry.Path));
        // On error the folder gets an empty list and the message is shown.
        folder.SetChildren(result.Value?.Entries ?? []);
        if (result.Error is not null)
            ErrorMessage = result.Error;
    }

    private static ArchiveEntryDto? EntryOf(object? item) => item switch
    {
        ArchiveNode node => node.Entry,
        SearchRow row => row.Entry,
        ArchiveEntryDto entry => entry,
        _ => null,
    };

    private void ClearSnapshot()
    {
        Tree.Clear();
        SearchResults.Clear();
        Volumes.Clear();
        Applications.Clear();
        SearchNote = PreviewName = PreviewText = null;
        PreviewImage = null;
    }

    private void FillCalendar()
    {
        OnPropertyChanged(nameof(MonthText));
        Days.Clear();
        var first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // Steps back to the week's first day. For example, a month starting on a Wednesday with
        // Monday first gives (3 - 1 + 7) % 7 = 2, so the grid starts two days earlier. A Sunday
        // start with Monday first gives 6.
        var start = Month.AddDays(-(((int)Month.DayOfWeek - (int)first + 7) % 7));
        var today = _time.GetLocalNow().Date;
        var backedUp = _snapshots.Select(s => s.Local.Date).ToHashSet();
        // Forty-two days, six full weeks, cover every month whatever weekday it starts on.
        for (var i = 0; i < 42; i++)
        {
            var date = start.AddDays(i);
            Days.Add(new CalendarDay(date, date.Month == Month.Month, backedUp.Contains(date), date == SelectedDate, date == today));
        }
    }
}
