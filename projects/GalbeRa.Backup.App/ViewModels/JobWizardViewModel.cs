using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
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
/// The job wizard opened by <see cref="JobsViewModel"/>: the kind and name, the sources of that kind (the local tree
/// and network folders, the volumes, or the applications), the server and encryption key, the schedule with its next
/// runs, the retention, then a summary saved through <c>scheduling.jobs.save</c>. Each step is checked before the
/// next opens; the service checks the whole job again on save.
/// </summary>
public sealed partial class JobWizardViewModel : ObservableObject
{
    private const int KindStep = 0, SourcesStep = 1, TargetStep = 2, ScheduleStep = 3, RetentionStep = 4, SummaryStep = 5;

    private readonly IServiceCommands _commands;
    private readonly ILocalFileSystem _fileSystem;
    private readonly Action<JobDto?> _onClosed;
    private readonly HashSet<string> _selected;
    private JobKind? _loadedKind;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsKindStep), nameof(IsSourcesStep), nameof(IsTargetStep), nameof(IsScheduleStep),
        nameof(IsRetentionStep), nameof(IsSummaryStep))]
    private int _stepIndex;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilesKind), nameof(IsVolumesKind), nameof(IsApplicationsKind))]
    private Choice<JobKind> _kind;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private string _exclusionsText;

    [ObservableProperty]
    private string _newNetworkPath = string.Empty;

    [ObservableProperty]
    private string _networkUser;

    [ObservableProperty]
    private string _networkPassword = string.Empty;

    [ObservableProperty]
    private string? _networkTestText;

    [ObservableProperty]
    private PbsTargetDto? _target;

    [ObservableProperty]
    private Choice<EncryptionKeyDto?> _encryptionKey;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDailySchedule), nameof(IsSeveralSchedule), nameof(IsAdvancedSchedule), nameof(HasDays))]
    private Choice<ScheduleKind> _scheduleKind;

    [ObservableProperty]
    private string _time = "21:00";

    [ObservableProperty]
    private int _firstHour = 8;

    [ObservableProperty]
    private int _lastHour = 18;

    [ObservableProperty]
    private int _everyHours = 2;

    [ObservableProperty]
    private string _expression = string.Empty;

    [ObservableProperty]
    private int? _keepLast;

    [ObservableProperty]
    private int? _keepHourly;

    [ObservableProperty]
    private int? _keepDaily;

    [ObservableProperty]
    private int? _keepWeekly;

    [ObservableProperty]
    private int? _keepMonthly;

    [ObservableProperty]
    private int? _keepYearly;

    public JobWizardViewModel(IServiceCommands commands, ILocalFileSystem fileSystem, List<PbsTargetDto> targets,
        List<EncryptionKeyDto> keys, JobDto? job, Action<JobDto?> onClosed)
    {
        _commands = commands;
        _fileSystem = fileSystem;
        _onClosed = onClosed;
        Job = job;
        Targets = targets;
        Keys = [new Choice<EncryptionKeyDto?>(null, Strings.Wizard_NoEncryption), .. keys.Where(k => k.IsUsable || k.Id == job?.Options.EncryptionKeyId).Select(k => new Choice<EncryptionKeyDto?>(k, k.Name, k.Fingerprint))];
        Steps = new(new[] { Strings.Wizard_StepKind, Strings.Wizard_StepSources, Strings.Wizard_StepTarget,
            Strings.Wizard_StepSchedule, Strings.Wizard_StepRetention, Strings.Wizard_StepSummary }.Select((t, i) => new WizardStep(i, t)));
        Steps[0].State = WizardStepState.Current;

        _name = job?.Name ?? string.Empty;
        _isEnabled = job?.IsEnabled ?? true;
        _kind = Kinds.Single(k => k.Value == KindOf(job?.SourceKind));
        var sources = job?.Sources ?? [];
        _selected = new(sources.Where(s => !Networked(s)), StringComparer.OrdinalIgnoreCase);
        foreach (var path in sources.Where(Networked))
            NetworkFolders.Add(new NetworkFolderRow(path, true, SourcesChanged));
        _exclusionsText = string.Join(Environment.NewLine, job?.Exclusions ?? []);
        _networkUser = job?.Options.NetworkUser ?? string.Empty;
        _target = targets.FirstOrDefault(t => t.Id == job?.TargetId) ?? (job is null ? targets.FirstOrDefault() : null);
        _encryptionKey = Keys.FirstOrDefault(k => k.Value?.Id == job?.Options.EncryptionKeyId && job?.Options.EncryptionKeyId is not null) ?? Keys[0];
        var retention = job?.Retention;
        (_keepLast, _keepHourly, _keepDaily, _keepWeekly, _keepMonthly, _keepYearly) = retention is null
            ? (null, null, 7, 4, 12, null)
            : (retention.KeepLast, retention.KeepHourly, retention.KeepDaily, retention.KeepWeekly, retention.KeepMonthly, retention.KeepYearly);
        _scheduleKind = ScheduleKinds[1];
        ReadSchedule(job?.Schedule ?? "mon..fri 21:00");
    }

    /// <summary>The job being edited, null for a new one.</summary>
    public JobDto? Job { get; }

    public string Title => Job?.Name ?? Strings.Label_NewJob;

    public ObservableCollection<WizardStep> Steps { get; }

    public IReadOnlyList<Choice<JobKind>> Kinds { get; } =
    [
        new(JobKind.Custom, Strings.Wizard_KindCustom), new(JobKind.Volumes, Strings.Wizard_KindVolumes),
        new(JobKind.Applications, Strings.Wizard_KindApplications), new(JobKind.FullServer, Strings.Wizard_KindFullServer),
    ];

    public IReadOnlyList<Choice<ScheduleKind>> ScheduleKinds { get; } =
    [
        new(ViewModels.ScheduleKind.Manual, Strings.Wizard_ScheduleManual), new(ViewModels.ScheduleKind.OnceADay, Strings.Wizard_ScheduleOnceADay),
        new(ViewModels.ScheduleKind.SeveralTimesADay, Strings.Wizard_ScheduleSeveral), new(ViewModels.ScheduleKind.Advanced, Strings.Wizard_ScheduleAdvanced),
    ];

    public IReadOnlyList<PbsTargetDto> Targets { get; }

    public IReadOnlyList<Choice<EncryptionKeyDto?>> Keys { get; }

    /// <summary>The drives of this computer, each folder read when it is expanded.</summary>
    public ObservableCollection<LocalNode> Drives { get; } = [];

    public ObservableCollection<NetworkFolderRow> NetworkFolders { get; } = [];

    public ObservableCollection<VolumeChoice> Volumes { get; } = [];

    public ObservableCollection<AppGroup> Applications { get; } = [];

    /// <summary>Monday first, in the order of the week.</summary>
    public IReadOnlyList<DayToggle> Days { get; } =
        [.. Enumerable.Range(1, 7).Select(d => new DayToggle((DayOfWeek)(d % 7), d <= 5))];

    /// <summary>The next runs of the schedule, as the service computes them.</summary>
    public ObservableCollection<string> NextRuns { get; } = [];

    public ObservableCollection<SummaryLine> Summary { get; } = [];

    public bool IsKindStep => StepIndex == KindStep;
    public bool IsSourcesStep => StepIndex == SourcesStep;
    public bool IsTargetStep => StepIndex == TargetStep;
    public bool IsScheduleStep => StepIndex == ScheduleStep;
    public bool IsRetentionStep => StepIndex == RetentionStep;
    public bool IsSummaryStep => StepIndex == SummaryStep;
    public bool IsFilesKind => Kind.Value == JobKind.Custom;
    public bool IsVolumesKind => Kind.Value == JobKind.Volumes;
    public bool IsApplicationsKind => Kind.Value == JobKind.Applications;
    public bool IsDailySchedule => ScheduleKind.Value == ViewModels.ScheduleKind.OnceADay;
    public bool IsSeveralSchedule => ScheduleKind.Value == ViewModels.ScheduleKind.SeveralTimesADay;
    public bool IsAdvancedSchedule => ScheduleKind.Value == ViewModels.ScheduleKind.Advanced;
    public bool HasDays => IsDailySchedule || IsSeveralSchedule;

    /// <summary>The sources chosen on the sources step, as the job stores them.</summary>
    public IReadOnlyList<string> Sources
    {
        get
        {
            var keys = new List<string>();
            switch (Kind.Value)
            {
                case JobKind.Custom:
                    var containers = 0;
                    var items = 0;
                    if (Drives.Count == 0)
                        keys.AddRange(_selected);
                    foreach (var drive in Drives)
                        drive.Collect(keys, ref containers, ref items);
                    keys.AddRange(NetworkFolders.Where(n => n.IsChecked).Select(n => n.Path));
                    break;
                case JobKind.Volumes:
                    keys.AddRange(Volumes.Where(v => v.IsChecked).Select(v => v.Root));
                    break;
                case JobKind.Applications:
                    keys.AddRange(Applications.SelectMany(g => g.Items).Where(a => a.IsChecked).Select(a => a.Source));
                    break;
                case JobKind.FullServer:
                    keys.AddRange(Volumes.Where(v => v.IsSystem).Select(v => v.Root));
                    break;
            }
            return [.. keys.Distinct(StringComparer.OrdinalIgnoreCase)];
        }
    }

    /// <summary>The schedule as the service reads it (a calendar event), empty when run by hand only.</summary>
    public string Schedule
    {
        get
        {
            var days = Days.All(d => d.IsOn) || Days.All(d => !d.IsOn)
                ? string.Empty
                : string.Join(",", Days.Where(d => d.IsOn).Select(d => DayNames[(int)d.Day])) + " ";
            return ScheduleKind.Value switch
            {
                ViewModels.ScheduleKind.OnceADay => days + Time.Trim(),
                ViewModels.ScheduleKind.SeveralTimesADay => string.Create(CultureInfo.InvariantCulture, $"{days}{FirstHour}..{LastHour}/{EveryHours}:00"),
                ViewModels.ScheduleKind.Advanced => Expression.Trim(),
                _ => string.Empty,
            };
        }
    }

    private static readonly string[] DayNames = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];

    [RelayCommand]
    private void Cancel() => _onClosed(null);

    [RelayCommand]
    private void Back()
    {
        if (StepIndex == KindStep)
            return;
        ErrorMessage = null;
        var back = StepIndex - 1;
        if (back == SourcesStep && Kind.Value == JobKind.FullServer)
            back--;
        Move(back);
    }

    /// <summary>Checks the current step, then opens the next one (the sources step is skipped for a whole server).</summary>
    [RelayCommand]
    private async Task NextAsync()
    {
        if (StepIndex == SummaryStep)
            return;
        IsBusy = true;
        try
        {
            ErrorMessage = await CheckAsync(StepIndex);
            if (ErrorMessage is not null)
                return;
            var next = StepIndex + 1;
            if (next == SourcesStep && Kind.Value == JobKind.FullServer)
                next++;
            if (next == SummaryStep)
                FillSummary();
            Move(next);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Saves the job; the wizard closes with the saved job, or stays open with the service's refusal.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            for (var step = KindStep; step < SummaryStep; step++)
            {
                if (await CheckAsync(step) is { } error)
                {
                    ErrorMessage = error;
                    Move(step);
                    return;
                }
            }
            var result = await _commands.SendAsync<JobDto>(SchedulingCommands.SaveJob,
                new JobSaveRequest(BuildJob(), NetworkPassword.Length == 0 ? null : NetworkPassword));
            ErrorMessage = result.Error;
            if (result.Error is null)
                _onClosed(result.Value);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void AddNetworkFolder()
    {
        var path = NewNetworkPath.Trim();
        if (path.Length == 0 || NetworkFolders.Any(n => string.Equals(n.Path, path, StringComparison.OrdinalIgnoreCase)))
            return;
        NetworkFolders.Add(new NetworkFolderRow(path, true, SourcesChanged));
        NewNetworkPath = string.Empty;
    }

    /// <summary>Tries the first checked network folder with the account typed, as the service will reach it.</summary>
    [RelayCommand]
    private async Task TestNetworkAsync()
    {
        NetworkTestText = null;
        var path = NetworkFolders.FirstOrDefault(n => n.IsChecked)?.Path ?? NewNetworkPath.Trim();
        var result = await _commands.SendAsync<NetworkTestResult>(FilesCommands.TestNetwork,
            new NetworkTestRequest(Job?.Id, path, NetworkUser.Trim(), NetworkPassword));
        NetworkTestText = result.Error ?? (result.Value is { Success: true }
            ? Strings.Wizard_NetworkOk
            : ServiceCommands.Translate(result.Value?.ErrorCode) + (string.IsNullOrEmpty(result.Value?.Detail) ? string.Empty : " (" + result.Value.Detail + ")"));
    }

    [RelayCommand]
    private Task PreviewAsync() => PreviewScheduleAsync();

    /// <summary>The refusal of a step in words, or null when it may be left.</summary>
    private async Task<string?> CheckAsync(int step)
    {
        switch (step)
        {
            case KindStep:
                return string.IsNullOrWhiteSpace(Name) ? ServiceCommands.Translate("scheduling.job.name-required") : null;
            case SourcesStep:
                if (await LoadSourcesAsync() is { } loadError)
                    return loadError;
                if (Kind.Value == JobKind.FullServer)
                    return null;
                return Sources.Count == 0 ? ServiceCommands.Translate("scheduling.job.sources-required") : null;
            case TargetStep:
                if (Target is null)
                    return ServiceCommands.Translate("scheduling.job.target-missing");
                return Kind.Value == JobKind.FullServer && EncryptionKey.Value is null
                    ? ServiceCommands.Translate("scheduling.job.encryption-required")
                    : null;
            case ScheduleStep:
                return await PreviewScheduleAsync();
            case RetentionStep:
                return new[] { KeepLast, KeepHourly, KeepDaily, KeepWeekly, KeepMonthly, KeepYearly }.Any(k => k is < 0 or > 10_000)
                    ? ServiceCommands.Translate("scheduling.job.retention-invalid")
                    : null;
            default:
                return null;
        }
    }

    /// <summary>Reads what the sources step offers for the chosen kind, once per kind.</summary>
    private async Task<string?> LoadSourcesAsync()
    {
        if (_loadedKind == Kind.Value)
            return null;
        switch (Kind.Value)
        {
            case JobKind.Custom when Drives.Count == 0:
                foreach (var drive in _fileSystem.Drives())
                    Drives.Add(new LocalNode(drive, null!, _selected, LoadFolderAsync, SourcesChanged));
                break;
            case JobKind.Volumes or JobKind.FullServer when Volumes.Count == 0:
                var volumes = await _commands.SendAsync<List<LocalVolumeDto>>(ImagesCommands.ListLocalVolumes);
                if (volumes.Error is not null)
                    return volumes.Error;
                foreach (var volume in volumes.Value ?? [])
                    Volumes.Add(new VolumeChoice(volume, _selected.Contains(volume.Root), SourcesChanged));
                break;
            case JobKind.Applications when Applications.Count == 0:
                var items = await _commands.SendAsync<List<ApplicationItemDto>>(AppAwareCommands.Discover);
                if (items.Error is not null)
                    return items.Error;
                foreach (var group in (items.Value ?? []).GroupBy(i => i.Kind))
                    Applications.Add(new AppGroup(group.Key, group.Select(i => new AppChoice(i, _selected.Contains(i.Source), SourcesChanged))));
                break;
        }
        _loadedKind = Kind.Value;
        return null;
    }

    private Task LoadFolderAsync(CheckTreeNode node)
    {
        var folder = (LocalNode)node;
        try
        {
            folder.SetChildren(_fileSystem.Children(folder.Item.Path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            folder.SetChildren([]);
            ErrorMessage = exception.Message;
        }
        return Task.CompletedTask;
    }

    /// <summary>Asks the service for the next runs; the schedule's refusal in words when it reads none.</summary>
    private async Task<string?> PreviewScheduleAsync()
    {
        NextRuns.Clear();
        var schedule = Schedule;
        if (schedule.Length == 0)
            return null;
        var result = await _commands.SendAsync<SchedulePreviewResult>(SchedulingCommands.PreviewSchedule, new SchedulePreviewRequest(schedule, 5));
        if (result.Error is not null)
            return result.Error;
        if (result.Value is not { IsValid: true } preview)
            return ServiceCommands.Translate("scheduling.job.schedule-invalid");
        foreach (var next in preview.Next)
            NextRuns.Add(RunPresentation.Moment(next.ToLocalTime()));
        return null;
    }

    private JobDto BuildJob()
    {
        var options = Job?.Options;
        var networkUser = NetworkUser.Trim();
        return new JobDto(
            Job?.Id ?? Guid.Empty,
            Name.Trim(),
            Job?.BackupId ?? string.Empty,
            Kind.Value switch
            {
                JobKind.FullServer => "SystemImage",
                JobKind.Volumes => "DrivesBitmap",
                JobKind.Applications => "Applications",
                _ => "Files",
            },
            Sources,
            Kind.Value == JobKind.Custom
                ? ExclusionsText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : [],
            Target?.Id ?? Guid.Empty,
            Schedule,
            new RetentionDto(KeepLast, KeepHourly, KeepDaily, KeepWeekly, KeepMonthly, KeepYearly),
            new JobOptionsDto(
                options?.Mode ?? "Auto",
                options?.Snapshot ?? "Auto",
                EncryptionKey.Value is null ? "None" : "Client",
                EncryptionKey.Value?.Id,
                options?.RateLimitBytesPerSecond,
                options?.WindowStart ?? string.Empty,
                options?.WindowEnd ?? string.Empty,
                networkUser.Length == 0 || !Sources.Any(Networked) ? null! : networkUser,
                options?.HasNetworkPassword ?? false,
                options?.ServerManagedRetention ?? false),
            IsEnabled);
    }

    private void FillSummary()
    {
        Summary.Clear();
        Summary.Add(new SummaryLine(Strings.Label_Name, Name.Trim()));
        Summary.Add(new SummaryLine(Strings.Label_Type, Kind.Label));
        Summary.Add(new SummaryLine(Strings.Wizard_StepSources, string.Join(" · ", Sources)));
        Summary.Add(new SummaryLine(Strings.Wizard_StepTarget, Target?.Name ?? string.Empty));
        Summary.Add(new SummaryLine(Strings.Label_Keys, EncryptionKey.Label));
        Summary.Add(new SummaryLine(Strings.Label_Schedule, Schedule.Length == 0 ? Strings.Jobs_Manual : Schedule));
        Summary.Add(new SummaryLine(Strings.Wizard_StepRetention, string.Join(" · ",
            new[] { (KeepLast, Strings.Wizard_KeepLast), (KeepHourly, Strings.Wizard_KeepHourly), (KeepDaily, Strings.Wizard_KeepDaily),
                (KeepWeekly, Strings.Wizard_KeepWeekly), (KeepMonthly, Strings.Wizard_KeepMonthly), (KeepYearly, Strings.Wizard_KeepYearly) }
                .Where(k => k.Item1 is > 0).Select(k => $"{k.Item2} {k.Item1}"))));
    }

    private void Move(int step)
    {
        for (var i = 0; i < Steps.Count; i++)
        {
            Steps[i].State = i == SourcesStep && Kind.Value == JobKind.FullServer ? WizardStepState.Skipped
                : i == step ? WizardStepState.Current
                : i < step ? WizardStepState.Done
                : WizardStepState.Pending;
        }
        StepIndex = step;
    }

    private void SourcesChanged() => OnPropertyChanged(nameof(Sources));

    /// <summary>A schedule of the simple forms is shown in them; anything else stays an expression.</summary>
    private void ReadSchedule(string schedule)
    {
        var match = Regex.Match(schedule.Trim(), @"^(?:(?<days>[a-z.,]+) )?(?:(?<time>\d{1,2}:\d{2})|(?<first>\d{1,2})\.\.(?<last>\d{1,2})/(?<every>\d{1,2}):00)$");
        if (schedule.Trim().Length == 0)
        {
            ScheduleKind = ScheduleKinds[0];
            return;
        }
        if (!match.Success || match.Groups["days"].Success && !ReadDays(match.Groups["days"].Value))
        {
            ScheduleKind = ScheduleKinds[3];
            Expression = schedule;
            return;
        }
        if (!match.Groups["days"].Success)
        {
            foreach (var day in Days)
                day.IsOn = true;
        }
        if (match.Groups["time"].Success)
        {
            ScheduleKind = ScheduleKinds[1];
            Time = match.Groups["time"].Value;
        }
        else
        {
            ScheduleKind = ScheduleKinds[2];
            (FirstHour, LastHour, EveryHours) = (int.Parse(match.Groups["first"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["last"].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups["every"].Value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Sets the day toggles from a weekday list (<c>mon,wed</c> or <c>mon..fri</c>).</summary>
    private bool ReadDays(string text)
    {
        var on = new bool[7];
        foreach (var part in text.Split(','))
        {
            var range = part.Split("..");
            var from = Array.IndexOf(DayNames, range[0]);
            var to = Array.IndexOf(DayNames, range[^1]);
            if (range.Length > 2 || from < 0 || to < 0)
                return false;
            for (var d = from; ; d = (d + 1) % 7)
            {
                on[d] = true;
                if (d == to)
                    break;
            }
        }
        foreach (var day in Days)
            day.IsOn = on[(int)day.Day];
        return true;
    }

    private static bool Networked(string path) => path.StartsWith(@"\\", StringComparison.Ordinal);

    private static JobKind KindOf(string? sourceKind) => sourceKind switch
    {
        "SystemImage" or "BareMetal" => JobKind.FullServer,
        "DrivesBitmap" or "Volume" => JobKind.Volumes,
        "Applications" or "Application" or "HyperVVm" => JobKind.Applications,
        _ => JobKind.Custom,
    };
}
