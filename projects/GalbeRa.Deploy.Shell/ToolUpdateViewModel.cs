/*
 * Checks an update service for a newer build of the tool and, when one is offered, downloads it,
 * hands it to the installer and shuts the WPF application down. CheckAsync fills the observable
 * Status, Message, IsAvailable and IsMandatory that a view binds to. It also stores the offered
 * version in _update, which InstallAsync reads, so installing does nothing until a check has found
 * an update. IsChecking disables the check-now command while a check runs.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalbeRa.Deploy.Shell;

/// <summary>Met à jour l'outil lui-même.</summary>
public sealed partial class ToolUpdateViewModel : ObservableObject
{
    public const string ToolProduct = "DeployGalbeRa";

    /// <summary>
    /// Set by CheckAsync when an update is offered and read by InstallAsync; null means there is
    /// nothing to install.
    /// </summary>
    private PublishedVersion? _update;

    [ObservableProperty]
    private bool _isAvailable;

    [ObservableProperty]
    private bool _isMandatory;

    [ObservableProperty]
    private string _message = "";

    [ObservableProperty]
    private string _status = Strings.Update_NotChecked;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    private bool _isChecking;

    public ToolUpdateViewModel()
    {
    }

    public static bool InstalledByMsi => AppContext.BaseDirectory.StartsWith(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null when there is no entry assembly, which CheckAsync reports as a development build.
    /// </summary>
    public static Version? CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version;

    /// <summary>Le site des mises à jour : DEPLOY_MISES_A_JOUR, sinon le site de production.</summary>
    private static string UpdateSite => Environment.GetEnvironmentVariable("DEPLOY_MISES_A_JOUR") is { Length: > 0 } site ? site : "https://updates.example";

    /// <summary>Les exécutables hors MSI ne s'auto-mettent pas à jour : ils font foi de développement.</summary>
    public async Task CheckAsync(Version? current, bool installedByMsi)
    {
        // A build outside Program Files or one with an unknown version skips the network entirely.
        if (!installedByMsi || current is null)
        {
            Status = Strings.Update_Development;
            return;
        }
        IsChecking = true;
        Status = Strings.Update_Checking;
        try
        {
            using var updates = new UpdateClient(ToolProduct, new UpdateClientOptions
            {
                BaseAddress = UpdateSite,
            });
            // Bounds the whole check to ten seconds through the token.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            UpdateCheck check = await updates.CheckForUpdateAsync(current, timeout.Token);
            if (check is { Available: true, Version: { } proposal })
            {
                _update = proposal;
                IsMandatory = check.Mandatory;
                Message = check.Mandatory
                    ? string.Format(CultureInfo.CurrentCulture, MandatoryFormat, proposal.Version, current.ToString(3), check.Reason ?? "").TrimEnd()
                    : string.Format(CultureInfo.CurrentCulture, AvailableFormat, proposal.Version, current.ToString(3));
                IsAvailable = true;
                // Status shows the same text as Message, but Message is later replaced by download
                // progress.
                Status = Message;
            }
            else
            {
                Status = Strings.Update_UpToDate;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Network errors, cancellation and malformed JSON all report the server as
            // unreachable; any other exception propagates.
            Status = Strings.Update_Unreachable;
        }
        finally
        {
            // Runs even when an exception propagates, so the check-now command is always
            // re-enabled.
            IsChecking = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    public Task CheckNowAsync() => CheckAsync(CurrentVersion, InstalledByMsi);

    private bool CanCheckNow() => !IsChecking;

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Copied to a local so the progress callback below captures a fixed value.
        PublishedVersion? update = _update;
        if (update is null) return;
        try
        {
            using var updates = new UpdateClient(ToolProduct, new UpdateClientOptions { BaseAddress = UpdateSite });
            // Progress<T> captures the synchronization context it is created on. The percentage
            // uses F0, so 42.7 shows as 43.
            var progress = new Progress<double>(value => Message = string.Format(CultureInfo.CurrentCulture,
                DownloadingFormat, update.Version, value));
            var package = await updates.DownloadAsync(update, progress);
            // The application shuts down immediately after the install is requested with
            // AfterClose.
            UpdateClient.Install(package, InstallMode.AfterClose);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or UpdateVerificationException or InvalidOperationException
            or System.ComponentModel.Win32Exception or TaskCanceledException)
        {
            // Only Message changes on failure; _update is kept, so Install can be retried.
            Message = string.Format(CultureInfo.CurrentCulture, FailedFormat, exception.Message);
        }
    }

    /// <summary>
    /// Parsed once from the resource strings when the type initializes, and reused by each
    /// string.Format call above.
    /// </summary>
    private static readonly System.Text.CompositeFormat AvailableFormat =
        System.Text.CompositeFormat.Parse(Strings.Update_Available);
    private static readonly System.Text.CompositeFormat MandatoryFormat =
        System.Text.CompositeFormat.Parse(Strings.Update_Mandatory);
    private static readonly System.Text.CompositeFormat DownloadingFormat =
        System.Text.CompositeFormat.Parse(Strings.Update_Downloading);
    private static readonly System.Text.CompositeFormat FailedFormat =
        System.Text.CompositeFormat.Parse(Strings.Update_Failed);
}
