/*
 * Builds the console's MainViewModel over real ServiceCommands for tests, with fixed-answer
 * doubles for the desktop services. It also gives two polling helpers. ConfirmingAsync starts an
 * action and confirms any dialog that is pending every 20 ms until the action completes.
 * WaitForAsync polls a probe until it gives a non-null value. Desktop records the text it is asked
 * to save and returns Opening from each open dialog. The other doubles return fixed answers, or
 * throw InvalidOperationException from members that would need Windows hardware.
 */
using GalbeRa.Backup.App.Hosting;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.App.Theming;
using GalbeRa.Backup.App.ViewModels;
using GalbeRa.Backup.Contracts;
using GalbeRa.Deploy.Contracts;

namespace GalbeRa.Backup.Tests.App;

/// <summary>
/// The console's view models built as App.xaml.cs builds them, over the real ServiceCommands; the Windows-only desktop
/// pieces (dialogs, account picker, keys, cards) are replaced by the recording doubles below.
/// </summary>
internal static class TestConsole
{
    /// <summary>
    /// The settings store writes to the given settingsFile. The view model gets a fresh DialogHost
    /// here, and ConfirmingAsync later reads its Pending dialog through main.Dialogs.
    /// </summary>
    public static MainViewModel Open(ServiceCommands commands, IDesktopServices desktop, IThemeService theme, string settingsFile) =>
        new(new ServiceStatusSource(commands), commands, desktop, new AppSettingsStore(settingsFile), theme,
            new NoUpdates(), () => { }, new LocalFileSystem(), new DialogHost(), new Accounts(), new NoWebAuthn(), new NoCards());

    /// <summary>Answers the next confirmation the pages ask, as the dialog's button would.</summary>
    public static async Task<T> ConfirmingAsync<T>(this MainViewModel main, Func<Task<T>> action)
    {
        // The action is started before the loop so that confirmations it asks for while running
        // get answered. The final await at the end returns its result or rethrows its exception.
        var running = action();
        while (!running.IsCompleted)
        {
            if (main.Dialogs.Pending is { } pending)
            {
                // Executing the pending dialog's ConfirmCommand answers it as if the dialog's
                // confirm button had been pressed.
                pending.ConfirmCommand.Execute(null);
            }
            await Task.Delay(20);
        }
        return await running;
    }

    /// <summary>
    /// The non-generic action is wrapped to return a dummy true so it can use the same generic
    /// polling loop.
    /// </summary>
    public static Task ConfirmingAsync(this MainViewModel main, Func<Task> action) => main.ConfirmingAsync(async () => { await action(); return true; });

    public static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        // 250 tries at 20 ms each give the probe about 5 seconds. A probe that still returns null
        // after that raises TimeoutException.
        for (var i = 0; i < 250; i++)
        {
            if (probe() is { } value)
            {
                return value;
            }
            await Task.Delay(20);
        }
        throw new TimeoutException("Nothing came.");
    }
}

sealed class Desktop : IDesktopServices
{
    /// <summary>
    /// Holds one entry per SaveText call, in call order. SaveText returns the suggested name as the
    /// chosen path, so a save never looks cancelled.
    /// </summary>
    public List<(string Name, string Content)> Saved { get; } = [];
    /// <summary>What the next open dialog gives.</summary>
    public string? Opening { get; set; }
    public string? SaveText(string suggestedName, string filter, string content) { Saved.Add((suggestedName, content)); return suggestedName; }
    public string? OpenText(string filter) => Opening;
    public void Copy(string text) { }
    public bool Print(string title, string text) => true;
    public string? PickFolder(string? initialFolder = null) => null;
    public string? PickSaveFile(string suggestedName) => null;
    /// <summary>
    /// These three members act on the real file system, so temporary files land in the system temp
    /// folder.
    /// </summary>
    public string TemporaryFilePath(string name) => Path.Combine(Path.GetTempPath(), name);
    public Stream CreateFile(string path) => File.Create(path);
    public void DeleteFile(string path) => File.Delete(path);
    public bool CanOpen(string name) => false;
    public void OpenFile(string path) { }
}

sealed class Theme : IThemeService
{
    public ThemePreference? Applied { get; private set; }
    public void Apply(ThemePreference preference) => Applied = preference;
}

sealed class NoUpdates : IUpdateService
{
    public bool IsInstalledBuild => false;
    public Task<UpdateCheck?> CheckAsync(CancellationToken cancellationToken) => Task.FromResult<UpdateCheck?>(null);
    public Task InstallAsync(PublishedVersion version, CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Picks the root group, which the service knows here as S-1-22-2-0.</summary>
sealed class Accounts : IAccountPicker
{
    /// <summary>
    /// The constant is public so tests can compare against the SID that Pick returns.
    /// </summary>
    public const string Sid = "S-1-22-2-0";
    public PickedAccount Pick() => new("root", Sid);
}

sealed class NoWebAuthn : IWebAuthn
{
    public bool IsAvailable => false;
    public bool IsHelloAvailable => false;
    /// <summary>
    /// IsAvailable and IsHelloAvailable are both false, so a call that reaches these methods ends
    /// in InvalidOperationException.
    /// </summary>
    public Task<WebAuthnRegistration> RegisterAsync(string challenge, string? accountSid, string accountName, bool hello, CancellationToken cancellationToken = default) => throw new InvalidOperationException();
    public Task<AppLockAssertionDto> AssertAsync(string challenge, IReadOnlyList<string> credentialIds, bool hello, CancellationToken cancellationToken = default) => throw new InvalidOperationException();
}

sealed class NoCards : ICardSigner
{
    public IReadOnlyList<CardCertificate> List() => [];
    public Task<byte[]> SignAsync(string thumbprint, byte[] data, CancellationToken cancellationToken = default) => throw new InvalidOperationException();
}
