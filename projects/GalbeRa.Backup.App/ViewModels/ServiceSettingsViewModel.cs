/*
 * Loads and edits the service's access lists and holds the encryption-key sub-view-model.
 * LoadAsync loads the key first, then the access lists. The Administrators and Operators
 * collections are rebuilt from every service reply that carries a value. Add and remove commands
 * pick or take a group, may ask for confirmation, and then send a change. Every service call goes
 * through RunAsync, which drives IsBusy and turns the returned error string into ErrorMessage or
 * StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// Host-service settings (access + secure key).
/// </summary>
public sealed partial class ServiceSettingsViewModel : ObservableObject
{
    readonly IServiceCommands _commands;
    readonly IConfirmService _confirm;
    readonly IAccountPicker _accounts;

    /// <summary>
    /// Créée avec les services.
    /// </summary>
    public ServiceSettingsViewModel(
        IServiceCommands commands,
        IConfirmService confirm = null,
        IAccountPicker accounts = null,
        IDesktopServices desktop = null)
    {
        _commands = commands;
        _confirm = confirm;
        _accounts = accounts;
        // The key view model shares the same command service and confirmation service; desktop is
        // only passed on to it and is not kept here.
        Key = new ServiceKeyViewModel(_commands, desktop, _confirm);
        Administrators = [];
        Operators = [];
    }

    /// <summary>
    /// Clé de chiffrement.
    /// </summary>
    public ServiceKeyViewModel Key { get; }

    /// <summary>
    /// Administrators.
    /// </summary>
    public ObservableCollection<AccessGroupRow> Administrators { get; }

    /// <summary>
    /// Opérateurs.
    /// </summary>
    public ObservableCollection<AccessGroupRow> Operators { get; }

    /// <summary>
    /// Chargement asynchrone.
    /// </summary>
    public async Task LoadAsync()
    {
        await Key.LoadAsync().ConfigureAwait(true);
        // The success flag is discarded; the outcome shows through IsLoaded, ErrorMessage and the
        // rebuilt lists.
        _ = await RunAsync(new(LoadAccessAsync)).ConfigureAwait(true);
    }

    async Task<string> LoadAccessAsync()
    {
        var result = await _commands.SendAsync<AccessInfoDto>("core.access", null, CancellationToken.None).ConfigureAwait(true);
        // A reply with a null value leaves the existing rows as they were, because ApplyAccess
        // returns early.
        ApplyAccess(result.Value);
        // IsLoaded becomes true only when the reply has no error, so a failed reload sets it back
        // to false.
        IsLoaded = result.Error is null;
        return result.Error;
    }

    void ApplyAccess(AccessInfoDto access)
    {
        if (access is null)
        {
            return;
        }

        // Both lists are cleared and refilled rather than merged, so the rows follow the service's
        // order and never keep stale entries.
        Administrators.Clear();
        Operators.Clear();
        foreach (var group in access.Administrators)
        {
            Administrators.Add(new(group, IsAdministrator: true));
        }

        foreach (var group in access.Operators)
        {
            Operators.Add(new(group, IsAdministrator: false));
        }
    }

    [RelayCommand]
    Task AddAdministratorAsync() => AddGroupAsync(administrator: true);

    [RelayCommand]
    Task AddOperatorAsync() => AddGroupAsync(administrator: false);

    async Task AddGroupAsync(bool administrator)
    {
        // Without a picker the command returns at once and leaves the previous messages in place.
        if (_accounts is null)
        {
            return;
        }

        ErrorMessage = null;
        StatusMessage = null;
        PickedAccount account;
        try
        {
            account = _accounts.Pick();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // Only these three exception types become the translated unknown-group message; any
            // other exception from Pick propagates.
            ErrorMessage = ServiceText.Translate("core.access.group-unknown", CultureInfo.CurrentUICulture);
            return;
        }

        // A null account means nothing was picked, so no request is sent.
        if (account is null)
        {
            return;
        }

        // Without a confirmation service the change is sent without asking.
        if (_confirm is not null)
        {
            var question = string.Format(
                CultureInfo.CurrentCulture,
                administrator ? Strings.Access_AddAdminTitle : Strings.Access_AddOperatorTitle,
                account.Name);
            var message = administrator ? Strings.Access_AddAdminMessage : Strings.Access_AddOperatorMessage;
            if (!await _confirm.ConfirmAsync(question, message, Strings.Action_Add).ConfigureAwait(true))
            {
                return;
            }
        }

        // The request carries the role name and the account's SID; the reply's lists replace the
        // displayed ones.
        _ = await ChangeAccessAsync(
            "core.access.add",
            new(administrator ? "Administrator" : "Operator", account.Sid),
            Strings.Access_Added).ConfigureAwait(true);
    }

    [RelayCommand]
    async Task RemoveGroupAsync(AccessGroupRow row)
    {
        // A null row, or a declined confirmation, returns before anything is sent.
        if (row is null || (_confirm is not null &&
            !await _confirm.ConfirmAsync(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Access_RemoveTitle,
                    row.Group.Name),
                row.IsAdministrator ? Strings.Access_RemoveAdminMessage : Strings.Access_RemoveOperatorMessage,
                Strings.Action_Remove).ConfigureAwait(true)))
        {
            return;
        }

        _ = await ChangeAccessAsync(
            "core.access.remove",
            new(
                row.IsAdministrator ? "Administrator" : "Operator",
                row.Group.Sid),
            Strings.Access_Removed).ConfigureAwait(true);
    }

    /// <summary>
    /// The change reply is applied like a load, so the lists reflect the service's state after the
    /// change.
    /// </summary>
    Task<bool> ChangeAccessAsync(string command, AccessChangeRequest request, string success) => RunAsync(
        new(
        async () =>
        {
            var result = await _commands.SendAsync<AccessInfoDto>(command, request, CancellationToken.None).ConfigureAwait(true);
            ApplyAccess(result.Value);
            return result.Error;
        }),
        success);

    /// <summary>
    /// For example, an action returning null sets ErrorMessage to null, StatusMessage to success
    /// and returns true. An action returning "x" sets ErrorMessage to "x", StatusMessage to null
    /// and returns false. If the action throws, the finally block still clears IsBusy, the messages
    /// stay empty and the exception propagates.
    /// </summary>
    async Task<bool> RunAsync(Func<Task<string>> action, string success = null)
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            var error = await action().ConfigureAwait(true);
            ErrorMessage = error;
            StatusMessage = error is null ? success : null;
            return error is null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [ObservableProperty]
    bool _isBusy;

    [ObservableProperty]
    string _errorMessage;

    [ObservableProperty]
    string _statusMessage;

    [ObservableProperty]
    bool _isLoaded;
}
