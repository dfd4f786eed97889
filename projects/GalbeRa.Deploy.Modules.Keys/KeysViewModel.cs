/*
 * Lists the stored SSH keys as rows, each paired with the names of the sites whose KeyId equals
 * the key's Id, and runs the commands to create, import, view, export and remove keys. LoadAsync
 * rebuilds Rows from the key store and the site list, and both the editor path and the removal
 * path call it afterwards so the rows match the store. File-access failures are caught and shown
 * through Error instead of being thrown. Key creations, imports and removals are written to the
 * activity log.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Deploy.Desktop;

namespace GalbeRa.Deploy.Modules.Keys;

public sealed partial class KeysViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Each format is parsed once and reused by every later string.Format call. Remove_Title
    /// receives the key name, Error_Used receives the name and UsedText, and the activity formats
    /// receive the key's Id and Type through Write.
    /// </summary>
    private static readonly CompositeFormat RemoveTitleFormat = CompositeFormat.Parse(Strings.Remove_Title);
    private static readonly CompositeFormat UsedFormat = CompositeFormat.Parse(Strings.Error_Used);
    private static readonly CompositeFormat CreatedFormat = CompositeFormat.Parse(Strings.Activity_Created);
    private static readonly CompositeFormat ImportedFormat = CompositeFormat.Parse(Strings.Activity_Imported);
    private static readonly CompositeFormat RemovedFormat = CompositeFormat.Parse(Strings.Activity_Removed);
    private static readonly CompositeFormat RemoveFailedFormat = CompositeFormat.Parse(Strings.Activity_RemoveFailed);

    private readonly KeysServices _services;

    /// <summary>
    /// Source of the generated Error property. Null means there is nothing to show; a failed store
    /// call puts the exception message here.
    /// </summary>
    [ObservableProperty] private string? _error;

    public KeysViewModel(KeysServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
    }

    public string Title { get; } = Strings.Title;

    public ObservableCollection<KeyRowViewModel> Rows { get; } = [];

    public Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    public async Task LoadAsync()
    {
        IReadOnlyList<Site> sites;
        try
        {
            // If the sites cannot be read, the keys still load and every row simply lists no
            // sites.
            sites = await _services.Sites.LoadAsync(default);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            sites = [];
        }

        // Rows is cleared only after the sites have loaded. If listing the keys fails partway, the
        // rows added so far stay and the message goes to Error.
        Rows.Clear();

        try
        {
            foreach (SshKeyInfo key in _services.Keys.List())
            {
                // Site names are matched by exact KeyId and keep the order of the site list. For
                // example, two sites whose KeyId equals this key's Id give the row both names.
                Rows.Add(new KeyRowViewModel(key, sites.Where(s => s.KeyId == key.Id).Select(s => s.Name).ToList()));
            }

            Error = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = e.Message;
        }
    }

    [RelayCommand]
    public Task CreateAsync() => OpenEditorAsync(KeyEditorMode.Create);

    [RelayCommand]
    public Task ImportAsync() => OpenEditorAsync(KeyEditorMode.Import);

    [RelayCommand]
    public Task AddSecurityKeyAsync() => OpenEditorAsync(KeyEditorMode.SecurityKey);

    [RelayCommand]
    public async Task ViewAsync(KeyRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // A key without a public key still opens the details view, with an empty string.
        await _services.Host.ShowAsync(new KeyDetailsViewModel(row, _services.Keys.PublicKey(row.Name) ?? ""));
    }

    public string PublicKeyOf(KeyRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Returns the store's value for the row's name unchanged.
        return _services.Keys.PublicKey(row.Name);
    }

    public void Export(KeyRowViewModel row, string destination)
    {
        ArgumentNullException.ThrowIfNull(row);

        try
        {
            _services.Keys.ExportPublicKey(row.Name, destination);
            Error = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = e.Message;
        }
    }

    [RelayCommand]
    public async Task RemoveAsync(KeyRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // A key that any site still uses is refused before the user is asked to confirm, and the
        // list is not reloaded.
        if (row.IsUsed)
        {
            Error = string.Format(CultureInfo.CurrentCulture, UsedFormat, row.Name, row.UsedText);
            return;
        }

        bool confirmed = await _services.Host.ConfirmAsync(
            string.Format(CultureInfo.CurrentCulture, RemoveTitleFormat, row.Name),
            Strings.Remove_Message,
            Strings.Action_Remove);
        if (!confirmed)
        {
            return;
        }

        try
        {
            // The log entry uses this row's Info and Fingerprint, which are read before the reload
            // replaces the rows.
            _services.Keys.Remove(row.Name);
            Error = null;
            Write(ActivityLevel.Information, RemovedFormat, row.Info, row.Fingerprint);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = e.Message;
            Write(ActivityLevel.Error, RemoveFailedFormat, row.Info, e.Message);
        }

        // The reload runs whether the removal succeeded or failed.
        await LoadAsync();
    }

    private async Task OpenEditorAsync(KeyEditorMode mode)
    {
        // The editor receives the names of the current keys.
        var editor = new KeyEditorViewModel(_services.Keys, mode, Rows.Select(r => r.Name).ToList());
        // Names are captured before the dialog opens, with ordinal comparison, so keys added by
        // the editor can be found afterwards.
        HashSet<string> before = Rows.Select(r => r.Name).ToHashSet(StringComparer.Ordinal);

        await _services.Host.ShowAsync(editor);
        await LoadAsync();

        // Only names that were absent before the dialog are logged. For example, before {a, b} and
        // after {a, b, c} gives one entry, for c. Import mode uses the Imported format, and the
        // Create and SecurityKey modes use Created.
        foreach (KeyRowViewModel row in Rows.Where(r => !before.Contains(r.Name)))
        {
            Write(
                ActivityLevel.Information,
                mode == KeyEditorMode.Import ? ImportedFormat : CreatedFormat,
                row.Info,
                row.Fingerprint + " · " + row.StorageText);
        }
    }

    /// <summary>
    /// Builds a Key-kind activity entry. The message is the format filled with the key's Id and
    /// Type, and the detail is passed through as given.
    /// </summary>
    private void Write(ActivityLevel level, CompositeFormat format, SshKeyInfo key, string detail)
    {
        _services.Log.Write(new ActivityEntry
        {
            Level = level,
            Kind = ActivityKind.Key,
            Message = string.Format(CultureInfo.CurrentCulture, format, key.Id, key.Type),
            Detail = detail,
        });
    }
}
