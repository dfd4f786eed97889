using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Modules.Notifications.Contracts;
using GalbeRa.Backup.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>
/// The notifications commands, all answerable by an administrator. A command runs in a
/// scope of its own, so the store it resolves is the service's own.
/// </summary>
internal sealed class NotificationsCommand(
    string command,
    IServiceScopeFactory scopes,
    Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run)
    : IIpcCommandHandler
{
    public string Command => command;

    public Permission RequiredPermission => Permission.AdminModules;

    public async Task<object?> HandleAsync(IpcCommandContext context, CancellationToken cancellationToken)
    {
        // The scope is disposed once the handler returns, so nothing scoped outlives the request.
        await using var scope = scopes.CreateAsyncScope();
        return await run(scope.ServiceProvider, context, cancellationToken);
    }
}

/// <summary>
/// The notifications commands. Reading, saving and sending a test mail all sit behind
/// <see cref="Permission.AdminModules"/>: the roster is private, an unknown address sends,
/// and a test writes to the machine's own log. The UI hides the page, but rights are the
/// service's to keep.
/// </summary>
internal static class NotificationCommands
{
    /// <summary>
    /// Registers the commands. The command table outlives every scope, so the handler holds
    /// the <see cref="IServiceScopeFactory"/> and opens one per request.
    /// </summary>
    public static void Add(IServiceCollection services)
    {
        Register(services, "notifications.settings.get", GetAsync);
        Register(services, "notifications.settings.save", SaveAsync);
        Register(services, "notifications.test", TestAsync);
    }

    /// <summary>
    /// One singleton handler per command, all registered under IIpcCommandHandler.
    /// </summary>
    private static void Register(
        IServiceCollection services,
        string command,
        Func<IServiceProvider, IpcCommandContext, CancellationToken, Task<object?>> run) =>
        services.AddSingleton<IIpcCommandHandler>(
            sp => new NotificationsCommand(command, sp.GetRequiredService<IServiceScopeFactory>(), run));

    /// <summary>
    /// A missing section reads as defaults, in the current shape.
    /// </summary>
    private static async Task<NotificationSettings> LoadAsync(
        IServiceProvider services,
        CancellationToken cancellationToken) =>
        (await services.GetRequiredService<IServiceSettingsStore>().ReadAsync<NotificationSettings>(
            "notifications",
            cancellationToken) ?? new NotificationSettings()).Migrated();

    /// <summary>
    /// The threshold of the alert for a missing core process, kept in the application's own
    /// section.
    /// </summary>
    private static async Task<int?> StaleHoursAsync(
        IServiceProvider services,
        CancellationToken cancellationToken) =>
        (await services.GetRequiredService<IServiceSettingsStore>()
            .ReadAsync<StaleAlertSettings>("alerts", cancellationToken))?.StaleHours;

    private static async Task<object?> GetAsync(
        IServiceProvider services,
        IpcCommandContext context,
        CancellationToken cancellationToken)
    {
        var settings = await LoadAsync(services, cancellationToken);
        // Null when the alerts section is absent or holds no threshold.
        var staleHours = await StaleHoursAsync(services, cancellationToken);
        return settings.ToDto(staleHours);
    }

    private static async Task<object?> SaveAsync(
        IServiceProvider services,
        IpcCommandContext context,
        CancellationToken cancellationToken)
    {
        var request = context.Read<NotificationSettingsSaveRequest>();

        // The password rides beside the settings, never in them; an overlong one is refused.
        if (request.Password is { Length: > 512 })
        {
            throw new IpcInvalidRequestException("notifications.password-invalid");
        }

        var secrets = services.GetRequiredService<ISecretStore>();

        // Read, validate, compute and write under the store's lock: two saves racing would
        // otherwise each read the same generation and drop the other's person.
        var saved = await services.GetRequiredService<IServiceSettingsStore>()
            .UpdateAsync<NotificationSettings>(
                "notifications",
                async stored =>
                {
                    var existing = (stored ?? new NotificationSettings()).Migrated();

                    // The same host and login is the same mail account; only then is the
                    // stored secret reused. Pointing the mail at another account makes the
                    // administrator type the password, so a saved secret is never sent to a
                    // destination of their choosing.
                    var sameAccount = string.Equals(existing.Host, request.Settings.Host?.Trim(), StringComparison.OrdinalIgnoreCase)
                        && existing.Port == request.Settings.Port
                        && string.Equals(existing.UserName, request.Settings.UserName?.Trim(), StringComparison.Ordinal);
                    // Another account drops the stored secret id, so the secret is never reused
                    // there.
                    Guid? passwordId = sameAccount ? existing.PasswordId : null;

                    // Changing account while a password is stored requires a new password or an
                    // explicit clear. With none stored, no password is asked for.
                    if (!request.ClearPassword && string.IsNullOrEmpty(request.Password) && existing.PasswordId is not null && !sameAccount)
                    {
                        throw new IpcInvalidRequestException("notifications.password-required");
                    }

                    // A kept or a new password both count, and Validate then demands StartTls.
                    bool havePassword =
                        !request.ClearPassword &&
                        (!string.IsNullOrEmpty(request.Password) || passwordId is not null);
                    // Validation throws before any secret is deleted or saved.
                    var settings = NotificationSettings.Validate(request.Settings, havePassword);

                    // Clearing wins over a typed password: the old secret is deleted and nothing
                    // is saved.
                    if (request.ClearPassword && existing.PasswordId is { } previous)
                    {
                        await secrets.DeleteAsync(previous, "notifications:smtp", cancellationToken);
                        passwordId = null;
                    }
                    else if (!string.IsNullOrEmpty(request.Password))
                    {
                        passwordId = await secrets.SaveAsync(
                            existing.PasswordId,
                            "notifications:smtp",
                            request.Password,
                            cancellationToken);
                    }

                    // The password id comes from here, never from what the console sent.
                    return settings with { PasswordId = passwordId };
                },
                cancellationToken);

        // An empty value leaves the threshold to the application.
        await services.GetRequiredService<IServiceSettingsStore>().WriteAsync(
            "alerts",
            new StaleAlertSettings { StaleHours = request.Settings.StaleHours },
            cancellationToken);

        // Without a logger factory, the change is simply not logged.
        var factory = services.GetService<ILoggerFactory>();
        // Only counts and the caller are logged; no addresses go to the log.
        factory?.CreateLogger(typeof(NotificationCommands)).LogInformation(
            "Notification settings changed by {Caller}: {People} people, {Active} active, e-mail {Email}, threshold {Hours}",
            context.Caller.Name,
            saved.People.Count,
            saved.People.Count(p => p.Active),
            saved.EmailEnabled,
            request.Settings.StaleHours?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "auto");

        // The threshold is echoed as sent rather than read back.
        return saved.ToDto(request.Settings.StaleHours);
    }

    /// <summary>
    /// Sends a test notice naming the caller. Returns what each channel did rather than
    /// failing the command, so the page can say which of them broke; a disabled channel
    /// reports <see langword="null"/>.
    /// </summary>
    private static async Task<object?> TestAsync(
        IServiceProvider services,
        IpcCommandContext context,
        CancellationToken cancellationToken)
    {
        // Uses the saved settings, not what is still unsaved on the page.
        var settings = await LoadAsync(services, cancellationToken);

        // The notice is written in the language configured for the recipients rather than in
        // the language of whoever's session asked.
        var culture = settings.ResolveCulture();
        var message = string.Format(
            culture,
            Strings.ResourceManager.GetString(nameof(Strings.Notification_TestMessage), culture) ?? "{0}",
            context.Caller.Name);

        // TitleKey Test is rendered from the catalogue when present, else the title Test is used.
        var notice = new Notification(
            NotificationSeverity.Information,
            "Test",
            message,
            JobName: string.Empty,
            RunId: null,
            TimeUtc: DateTimeOffset.UtcNow,
            TitleKey: "Test");

        // Each channel is attempted in a fixed order; the code and detail report whichever
        // broke first.
        bool? eventLog = null;
        bool? email = null;
        string? code = null;
        string? detail = null;

        // Off by default outside Windows, where there is no event log.
        if (settings.EventLog)
        {
            try
            {
                EventLogChannel.Write(notice, culture);
                eventLog = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Security.SecurityException or System.ComponentModel.Win32Exception or ArgumentException)
            {
                // A refused write is an outcome for the page to name, not a failed command.
                eventLog = false;
                // Set first, so a later mail failure keeps this code and detail.
                code = "notifications.eventlog-failed";
                detail = ex.Message;
            }
        }

        if (settings.EmailEnabled)
        {
            // No active roster is nobody to mail.
            if (settings.People.Any(p => p.Active))
            {
                try
                {
                    var content = MailComposer.Single(notice, culture, settings.Format == "Html");
                    var secrets = services.GetRequiredService<ISecretStore>();
                    // The first failing address stops the rest, and email then reports false for
                    // all.
                    foreach (var person in settings.People.Where(p => p.Active))
                    {
                        await MailKitSender.SendAsync(
                            settings, secrets, person.Address, content, cancellationToken);
                    }

                    email = true;
                }
                catch (Exception ex) when (IsSendFailure(ex))
                {
                    email = false;

                    // A refusal carries its own key and is already a message.
                    code ??= ex.Message.StartsWith("notifications.", StringComparison.Ordinal)
                        ? ex.Message
                        : "notifications.email-failed";
                    // An SMTP refusal shows its status, for example "550 MailboxUnavailable: …".
                    detail ??= ex is MailKit.Net.Smtp.SmtpCommandException smtp
                        ? $"{(int)smtp.StatusCode} {smtp.StatusCode}: {smtp.Message}"
                        : ex.Message;
                }
            }
        }

        return new NotificationTestResult(eventLog, email, code, detail);
    }

    /// <summary>
    /// Any other exception escapes and fails the command instead of reporting a result.
    /// </summary>
    private static bool IsSendFailure(Exception ex) =>
        ex is MailKit.CommandException
            or MailKit.ProtocolException
            or MailKit.Security.AuthenticationException
            or MailKit.Security.SslHandshakeException
            or MimeKit.ParseException
            or System.Net.Sockets.SocketException
            or TimeoutException
            or NotSupportedException
            or InvalidOperationException
            or FormatException
            or IOException;
}
