using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Resources;
using GalbeRa.Deploy;
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// The About page: the build identity and the software update. The update **checks** run silently at
/// launch, every four hours while the application stays open and when you press "check now";
/// installation is always under your control via "update and restart".
/// </summary>
public sealed partial class AboutViewModel : PageViewModel
{
    /// <summary>Interval of the quiet background check (see <see cref="WatchAsync"/>).</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private readonly IUpdateService _updates;
    private readonly Action _shutdown;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private PublishedVersion? _availableVersion;

    [ObservableProperty] private string? _updateMessage;
    [ObservableProperty] private bool _isMandatory;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private bool _isBusy;

    public AboutViewModel(IUpdateService updates, Action shutdown)
    {
        _updates = updates;
        _shutdown = shutdown;
    }

    public override string Title => Strings.Page_About;

    public override string RailTitle => Strings.Rail_About;

    // Segoe Fluent "Info".
    public override string Glyph => "\uE946";

    /// <summary>The displayed version text, built from the first three components of the current version.</summary>
    public string VersionText => string.Format(
        CultureInfo.CurrentCulture, Strings.About_Version, UpdateChecker.CurrentVersion.ToString(3));

    /// <summary>Whether a new version is available.</summary>
    public bool IsUpdateAvailable => AvailableVersion is not null;

    /// <summary>Quiet background check: an unreachable source changes nothing. No-op in a dev build or while busy.</summary>
    public async Task CheckSilentlyAsync()
    {
        if (!_updates.IsInstalledBuild || IsBusy)
        {
            return;
        }

        try
        {
            await ApplyCheckAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // No noise: an unreachable source changes nothing, the discreet message stays without a version.
            if (AvailableVersion is null)
            {
                UpdateMessage = null;
            }
        }
    }

    /// <summary>
    /// While the page is alive we keep looking for a new version every <see cref="CheckInterval"/>.
    /// `delay` is provided by the caller so that the loop stays testable without waiting an interval.
    /// </summary>
    public async Task WatchAsync(Func<TimeSpan, CancellationToken, Task> delay, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(delay);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await delay(CheckInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await CheckSilentlyAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckAsync()
    {
        if (!_updates.IsInstalledBuild)
        {
            UpdateMessage = Strings.Update_DevBuild;
            return;
        }

        IsBusy = true;
        UpdateMessage = Strings.Update_Checking;
        try
        {
            await ApplyCheckAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            UpdateMessage = string.Format(CultureInfo.CurrentCulture, Strings.Update_Failed, ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanCheck() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        var candidate = AvailableVersion;
        if (candidate is null)
        {
            return;
        }

        IsBusy = true;
        UpdateMessage = Strings.Update_Installing;
        try
        {
            await _updates.InstallAsync(candidate, CancellationToken.None);
            _shutdown();
        }
        catch (Exception ex) when (ex is HttpRequestException or UpdateVerificationException or IOException)
        {
            UpdateMessage = string.Format(CultureInfo.CurrentCulture, Strings.Update_Failed, ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanInstall() => !IsBusy && AvailableVersion is not null;

    private async Task ApplyCheckAsync()
    {
        var check = await _updates.CheckAsync(CancellationToken.None);
        if (check is null)
        {
            AvailableVersion = null;
            UpdateMessage = Strings.Update_Unknown;
            return;
        }

        if (check.Available || check.Mandatory || check.InstalledWithdrawn)
        {
            var candidate = check.Version;
            if (candidate is not null)
            {
                AvailableVersion = candidate;
                IsMandatory = check.Mandatory || check.InstalledWithdrawn;
                UpdateMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    IsMandatory ? Strings.Update_Mandatory : Strings.Update_Available,
                    candidate.Version);
                return;
            }
        }

        AvailableVersion = null;
        UpdateMessage = Strings.Update_UpToDate;
    }

    partial void OnAvailableVersionChanged(PublishedVersion? value) => OnPropertyChanged(nameof(IsUpdateAvailable));
}
