/*
 * Drives a page listing backup servers fetched through a command channel, with the jobs, backup
 * datastores and recent tasks of the selected one, plus an editor for adding, testing, saving and
 * deleting servers. Activation rebuilds the server list, restores the earlier selection by id and
 * starts a background loop that re-reads the selected server's tasks every fifteen seconds until
 * Deactivate cancels it. A selection change closes the editor and reloads that server's data;
 * after each await the load checks the row is still selected, so late replies for a previous
 * server are dropped. Editor fields are copied from a row and turned back into a transfer object
 * by Edited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Modules.Pve.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// Proxmox backup servers, server by server: the operations of the selected server, re-read
/// while the page is shown, and the jobs it declares, with an explicit execution.
/// </summary>
public sealed partial class PveViewModel : ServicePageViewModel
{
    /// <summary>
    /// Pause between task re-reads in LiveAsync.
    /// </summary>
    private static readonly TimeSpan LiveInterval = TimeSpan.FromSeconds(15);

    private readonly IServiceCommands _commands;
    private readonly IConfirmService? _confirm;
    /// <summary>
    /// Waits between live refreshes; the constructor falls back to Task.Delay, whose cancellation
    /// exception LiveAsync catches.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Cancels the live loop; null while the page is not shown and replaced on each activation.
    /// </summary>
    private CancellationTokenSource? _live;

    public PveViewModel(IServiceCommands commands, IConfirmService? confirm = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _commands = commands;
        _confirm = confirm;
        _delay = delay ?? Task.Delay;
    }

    public override string Title => Strings.Page_Pve;

    public override string RailTitle => Strings.Rail_Pve;

    public override string Glyph => "\uE7F4";

    /// <summary>The configured servers.</summary>
    public ObservableCollection<PveServerRow> Servers { get; } = new();

    /// <summary>The selected server's jobs.</summary>
    public ObservableCollection<PveJobRow> Jobs { get; } = new();

    /// <summary>The selected server's tasks, at most twenty.</summary>
    public ObservableCollection<PveTaskRow> Tasks { get; } = new();

    /// <summary>The selected server; changing it reloads the page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasServer))]
    private PveServerRow? _selectedServer;

    /// <summary>
    /// While true the editor replaces browsing and LiveAsync skips its refreshes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBrowsing))]
    private bool _isEditing;

    /// <summary>
    /// Id of the server in the editor; Guid.Empty marks a new one, which DeleteServerAsync refuses.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorTitle), nameof(IsExistingServer))]
    private Guid _editId;

    /// <summary>
    /// Copied from the row's HasSecret and passed on by Edited.
    /// </summary>
    [ObservableProperty]
    private bool _hasStoredSecret;

    [ObservableProperty]
    private string? _testText;

    /// <summary>The datastores and their state.</summary>
    [ObservableProperty]
    private string _storagesText = string.Empty;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editHost = string.Empty;

    /// <summary>
    /// Kept as text for binding; Edited parses it, and AddServer restores this default.
    /// </summary>
    [ObservableProperty]
    private string _editPort = "8006";

    [ObservableProperty]
    private string _editUser = string.Empty;

    [ObservableProperty]
    private string _editToken = string.Empty;

    [ObservableProperty]
    private string _editFingerprint = string.Empty;

    /// <summary>
    /// The typed secret, never pre-filled from a row and cleared after a successful save.
    /// </summary>
    [ObservableProperty]
    private string _secret = string.Empty;

    public bool HasServer => SelectedServer is not null;

    /// <summary>Whether the browsing view is shown; the editor replaces it.</summary>
    public bool IsBrowsing => !IsEditing;

    public bool IsExistingServer => EditId != Guid.Empty;

    /// <summary>The editor's title, depending on whether a server is being created.</summary>
    public string EditorTitle => EditId == Guid.Empty ? Strings.Pve_AddServer : Strings.Pve_EditServer;

    public override async Task ActivateAsync()
    {
        // Rows are rebuilt from scratch, so the selection is matched again by id rather than by
        // row object.
        var selected = SelectedServer?.Server.Id;
        await RunAsync(async () =>
        {
            var list = await _commands.SendAsync<List<PveServerDto>>("pve.servers.list");
            Servers.Clear();
            foreach (var server in list.Value ?? new List<PveServerDto>())
            {
                Servers.Add(new PveServerRow(server));
            }
            return list.Error;
        });
        // If the previous server still exists its new row is chosen, otherwise the first row, or
        // null when the list is empty; a different value runs OnSelectedServerChanged, which
        // reloads jobs and tasks.
        SelectedServer = Servers.FirstOrDefault(s => s.Server.Id == selected) ?? Servers.FirstOrDefault();
        // With no servers the selection can stay null, so the change handler may not run and stale
        // lists would remain; they are cleared here.
        if (Servers.Count == 0)
        {
            Jobs.Clear();
            Tasks.Clear();
            StoragesText = string.Empty;
        }
        // Stops a loop from an earlier activation so only one runs at a time.
        Deactivate();
        // Watching running operations runs while the page is shown only.
        _live = new CancellationTokenSource();
        // Not awaited; LiveAsync ends on its own when the token is cancelled.
        _ = LiveAsync(_live.Token);
    }

    public override void Deactivate()
    {
        _live?.Cancel();
        _live?.Dispose();
        _live = null;
    }

    /// <summary>Reloads the selected server's jobs and tasks. Also bound to the button.</summary>
    public async Task LoadServerAsync()
    {
        // Cleared before the null check, so a missing selection leaves the page empty.
        Jobs.Clear();
        Tasks.Clear();
        StoragesText = string.Empty;
        // Compared against SelectedServer after each await, so a reply for a server no longer
        // selected is discarded instead of filling the new server's lists.
        var row = SelectedServer;
        if (row is null)
        {
            return;
        }
        var request = new PveServerRequest(row.Server.Id);
        await RunAsync(async () =>
        {
            var jobs = await _commands.SendAsync<List<PveJobDto>>("pve.jobs.list", request);
            if (jobs.Value is null || row != SelectedServer)
            {
                return jobs.Error;
            }
            // Sorted by id ignoring case, so "backup-b" and "Backup-A" show as Backup-A, backup-b.
            foreach (var job in jobs.Value.OrderBy(j => j.Id, StringComparer.OrdinalIgnoreCase))
            {
                Jobs.Add(new PveJobRow(job));
            }
            var storages = await _commands.SendAsync<List<PveStorageDto>>("pve.storages.list", request);
            if (row != SelectedServer)
            {
                return storages.Error;
            }
            // Keeps enabled storages whose content mentions "backup", each shown as name and
            // friendly type; storage "nas" of type "nfs" becomes "nas (NFS)".
            var datastores = (storages.Value ?? new List<PveStorageDto>())
                .Where(s => !s.Disabled && s.Content.Contains("backup", StringComparison.Ordinal))
                .Select(s => s.Storage + " (" + StorageType(s.Type) + ")")
                .ToList();
            StoragesText = datastores.Count == 0
                ? string.Empty
                : string.Format(CultureInfo.CurrentCulture, Strings.Pve_Storages, string.Join(", ", datastores));
            // A task-list error is reported first, otherwise the storage error, if any.
            return await RefreshTasksAsync(row) ?? storages.Error;
        });
        // The version line is kept current each time the page loads.
        var test = (await _commands.SendAsync<PveTestResult>("pve.servers.test", new PveServerSaveRequest(row.Server, null))).Value;
        if (test is not null && test.Success)
        {
            row.Summary = string.Format(CultureInfo.CurrentCulture, Strings.Pve_ServerSummary, row.Server.Host, test.Nodes.Count, test.Version);
        }
    }

    /// <summary>
    /// Turns type codes into display names; unknown codes pass through unchanged.
    /// </summary>
    private static string StorageType(string type) => type switch
    {
        "pbs" => "PBS",
        "dir" => Strings.Pve_StorageFolder,
        "nfs" => "NFS",
        "cifs" => "SMB",
        _ => type
    };

    /// <summary>
    /// Shared by loading, the live loop and RunNowAsync; returns an error text or null. The list is
    /// cleared only once fresh tasks arrived for the still-selected row, so a failed read keeps the
    /// previous tasks, and only the first twenty in received order are shown.
    /// </summary>
    private async Task<string?> RefreshTasksAsync(PveServerRow row)
    {
        var tasks = await _commands.SendAsync<List<PveTaskDto>>("pve.tasks.list", new PveServerRequest(row.Server.Id));
        if (tasks.Value is null || row != SelectedServer)
        {
            return tasks.Error;
        }
        Tasks.Clear();
        foreach (var task in tasks.Value.Take(20))
        {
            Tasks.Add(new PveTaskRow(task));
        }
        return null;
    }

    private async Task LiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The delay comes first, so the first re-read happens fifteen seconds after
            // activation, which already loaded the tasks.
            while (!cancellationToken.IsCancellationRequested)
            {
                await _delay(LiveInterval, cancellationToken);
                var row = SelectedServer;
                // Skipped while the editor is open or another operation is busy; errors from this
                // refresh are not reported.
                if (row is not null && !IsEditing && !IsBusy)
                {
                    await RefreshTasksAsync(row);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal end when the page is left.
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadServerAsync();

    /// <remarks>
    /// An explicit confirmation comes first.
    /// </remarks>
    [RelayCommand]
    private async Task RunNowAsync(PveJobRow? job)
    {
        var row = SelectedServer;
        if (job is null || row is null)
        {
            return;
        }
        // Without a confirm service the job starts without asking.
        if (_confirm is not null && !await _confirm.ConfirmAsync(
                Strings.Pve_RunConfirmTitle,
                string.Format(CultureInfo.CurrentCulture, Strings.Pve_RunConfirmMessage, job.Id, job.SelectionText, job.Storage, row.Name),
                Strings.Pve_RunNow))
        {
            return;
        }
        await RunAsync(
            async () =>
            {
                var started = await _commands.SendAsync<List<string>>("pve.jobs.run", new PveRunJobRequest(row.Server.Id, job.Id));
                // Tasks are re-read only when the start succeeded, so the new task shows up at
                // once.
                var refreshed = started.Error ?? await RefreshTasksAsync(row);
                return refreshed;
            },
            string.Format(CultureInfo.CurrentCulture, Strings.Pve_RunStarted, job.Id));
    }

    /// <remarks>
    /// Adding and editing show the same editor; editing pre-fills it from the loaded row. Saving
    /// leaves the password or token secret alone when empty.
    /// </remarks>
    [RelayCommand]
    private void AddServer()
    {
        // Every field is reset so nothing from a previous edit carries over.
        EditId = Guid.Empty;
        EditName = string.Empty;
        EditHost = string.Empty;
        EditPort = "8006";
        EditUser = string.Empty;
        EditToken = string.Empty;
        EditFingerprint = string.Empty;
        Secret = string.Empty;
        HasStoredSecret = false;
        TestText = null;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditServer()
    {
        // Checks the selection and takes its server in one step.
        if (SelectedServer?.Server is not { } server)
        {
            return;
        }
        EditId = server.Id;
        EditName = server.Name;
        EditHost = server.Host;
        // Written with the invariant culture so Edited parses it back the same way.
        EditPort = server.Port.ToString(CultureInfo.InvariantCulture);
        EditUser = server.UserId;
        EditToken = server.TokenName;
        EditFingerprint = server.Fingerprint;
        Secret = string.Empty;
        HasStoredSecret = server.HasSecret;
        TestText = null;
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit() => IsEditing = false;

    /// <summary>
    /// Trims every text field; an unparsable port such as "80a" becomes 0.
    /// </summary>
    private PveServerDto Edited() => new(
        EditId,
        EditName.Trim(),
        EditHost.Trim(),
        int.TryParse(EditPort.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ? port : 0,
        EditUser.Trim(),
        EditToken.Trim(),
        EditFingerprint.Trim(),
        HasStoredSecret);

    /// <remarks>
    /// Reads the server's version and its nodes without saving anything.
    /// </remarks>
    [RelayCommand]
    private async Task TestServerAsync()
    {
        // Cleared first so an earlier success text does not remain after a failed test.
        TestText = null;
        await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<PveTestResult>(
                "pve.servers.test",
                new PveServerSaveRequest(Edited(), Secret.Length == 0 ? null : Secret));
            if (result.Value is not { } diagnosis)
            {
                return result.Error;
            }
            if (!diagnosis.Success)
            {
                // A failure carries its detail and the certificate fingerprint seen, when any.
                var found = diagnosis.ErrorDetail is { Length: > 0 } detail ? " (" + detail + ")" : string.Empty;
                var fingerprint = diagnosis.CertificateFingerprint is { } seen
                    ? Environment.NewLine + string.Format(CultureInfo.CurrentCulture, Strings.Pve_FingerprintSeen, seen)
                    : string.Empty;
                // For example detail "refused" with a seen fingerprint gives the translated code,
                // " (refused)", then the fingerprint on a new line.
                return ServiceCommands.Translate(diagnosis.ErrorCode) + found + fingerprint;
            }
            TestText = string.Format(
                CultureInfo.CurrentCulture,
                Strings.Pve_TestOk,
                diagnosis.Version,
                string.Join(", ", diagnosis.Nodes));
            // The certificate seen while testing is taken over into the editor only when none is
            // configured yet.
            if (EditFingerprint.Length == 0 && diagnosis.CertificateFingerprint is { } seen2)
            {
                EditFingerprint = seen2;
            }
            return null;
        });
    }

    [RelayCommand]
    private async Task SaveServerAsync()
    {
        // Id returned by the save, used to reselect the new or edited server after reloading.
        var saved = Guid.Empty;
        if (await RunAsync(async () =>
        {
            var result = await _commands.SendAsync<PveServerDto>(
                "pve.servers.save",
                new PveServerSaveRequest(Edited(), Secret.Length == 0 ? null : Secret));
            saved = result.Value?.Id ?? Guid.Empty;
            return result.Error;
        }, Strings.Pve_Saved))
        {
            Secret = string.Empty;
            IsEditing = false;
            // The save result stays as the latest status.
            var status = StatusMessage;
            await ActivateAsync();
            // Falls back to whatever ActivateAsync selected when the save returned no id.
            SelectedServer = Servers.FirstOrDefault(s => s.Server.Id == saved) ?? SelectedServer;
            StatusMessage = status;
        }
    }

    [RelayCommand]
    private async Task DeleteServerAsync()
    {
        // && binds tighter than ||, so a new server returns at once and only an existing one is
        // confirmed before deletion.
        if (EditId == Guid.Empty || _confirm is not null && !await _confirm.ConfirmAsync(
                Strings.Pve_DeleteConfirmTitle,
                string.Format(CultureInfo.CurrentCulture, Strings.Pve_DeleteConfirmMessage, EditName),
                Strings.Action_Delete))
        {
            return;
        }
        if (await RunAsync(() => _commands.ExecuteAsync("pve.servers.delete", new PveServerRequest(EditId))))
        {
            IsEditing = false;
            // Cleared so ActivateAsync remembers no id and selects the first remaining server.
            SelectedServer = null;
            await ActivateAsync();
        }
    }

    partial void OnSelectedServerChanged(PveServerRow? value)
    {
        // Any selection change leaves the editor; the reload is not awaited, and LoadServerAsync's
        // row checks handle overlapping loads.
        IsEditing = false;
        _ = LoadServerAsync();
    }
}
