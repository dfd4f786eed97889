/*
 * Checks that notification settings are validated and stored, and that mail reaches a local SMTP
 * server started by SmtpStandIn, which writes each message it receives as an .eml file into a
 * temporary folder. The assertions load those files back with MimeKit. A TimeProvider subclass
 * fixed at 06:00 UTC is registered in the host, and its timers never fire. Digest timing is
 * therefore driven by setting Clock.Now and calling NotificationOutboxWorker.RunOnceAsync by hand.
 * Settings must be saved through the IPC commands before any mail can go out, because the port of
 * this instance's SMTP server is known only through them.
 */
using GalbeRa.Backup.Application.Abstractions;
using GalbeRa.Backup.Contracts.Ipc;
using GalbeRa.Backup.Modules.Notifications;
using GalbeRa.Backup.Modules.Notifications.Contracts;
using GalbeRa.Backup.Tests.Core;
using GalbeRa.Stubs.Smtp;
using Microsoft.Extensions.DependencyInjection;

namespace GalbeRa.Backup.Tests.Notifications;

// The notification settings and the mails, through the Notifications module as the service composes
// it, to the SMTP stand-in.
public sealed class NotificationsTests : IAsyncLifetime
{
    /// <summary>
    /// Cancelled in DisposeAsync to shut the SMTP server down after the host.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// A fresh folder for each test instance, so Mails() sees only the messages of the current
    /// test.
    /// </summary>
    readonly string _mails = Directory.CreateTempSubdirectory("galbera-smtp-").FullName;
    /// <summary>
    /// Starts at 06:00 UTC; with LocalTimeZone set to UTC, the "07:30" digest and summary times
    /// that Person() sets lie 1.5 hours ahead.
    /// </summary>
    readonly Clock _clock = new(new DateTimeOffset(2026, 12, 7, 6, 0, 0, TimeSpan.Zero));
    int _port;
    CoreHost _host = null!;

    public async Task InitializeAsync()
    {
        // Start returns the port the server listens on; Settings() puts it into every saved
        // configuration so mail is delivered here.
        _port = SmtpStandIn.Start(_mails, null, null, _stop.Token);
        // Registering the clock as the TimeProvider singleton makes the module read the test's
        // time and create its timers through it.
        _host = await CoreHost.StartAsync([new NotificationsModule()], services => services.AddSingleton<TimeProvider>(_clock));
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _stop.CancelAsync();
    }

    [Fact]
    public async Task Settings_are_saved_and_a_test_mail_is_received()
    {
        // An address that cannot be parsed makes the whole save fail with
        // notifications.person-invalid.
        var refused = await _host.SendAsync(NotificationsCommands.SaveSettings,
            new NotificationSettingsSaveRequest(Settings(Person("Ops", "not an address", "Immediate")), null, false));
        Assert.Equal((IpcStatus.Invalid, "notifications.person-invalid"), (refused.Status, refused.Error));
        // The same valid settings plus a password are refused as notifications.smtp-insecure;
        // Settings() sets the security mode to "None".
        var insecure = await _host.SendAsync(NotificationsCommands.SaveSettings,
            new NotificationSettingsSaveRequest(Settings(Person("Ops", "ops@example.org", "Immediate")), "secret", false));
        Assert.Equal((IpcStatus.Invalid, "notifications.smtp-insecure"), (insecure.Status, insecure.Error));

        // Without a password, the save succeeds.
        var saved = await _host.OkAsync<NotificationSettingsDto>(NotificationsCommands.SaveSettings,
            new NotificationSettingsSaveRequest(Settings(Person("Ops", "ops@example.org", "Immediate")), null, false));
        var read = await _host.OkAsync<NotificationSettingsDto>(NotificationsCommands.GetSettings);
        // StaleHours comes back as the 36 that Settings() passes, and HasPassword is false because
        // no password was sent.
        Assert.Equal((saved.Host, saved.Port, 36, false), (read.Host, read.Port, read.StaleHours, read.HasPassword));
        // The person was sent with Guid.Empty, so saving must have given them a real id.
        Assert.NotEqual(Guid.Empty, Assert.Single(read.People).Id);

        var test = await _host.OkAsync<NotificationTestResult>(NotificationsCommands.Test);

        // EventLogWritten is null because Settings() turns the event log off; email was sent and
        // there is no error code.
        Assert.Equal(((bool?)null, (bool?)true, (string?)null), (test.EventLogWritten, test.EmailSent, test.ErrorCode));
        // Ops is the only person configured, so exactly one message arrives.
        var mail = Assert.Single(Mails());
        Assert.Equal("ops@example.org", Assert.Single(mail.To.Mailboxes).Address);
        Assert.StartsWith("[Backup] Information — Test — ", mail.Subject);
        Assert.Contains("This is a test notification sent by " + Environment.MachineName, mail.TextBody);
    }

    // A failure goes at once to whoever takes it immediately; a digest person gets it, with the rest held, at their
    // digest time only, and their daily summary of the runs then too.
    [Fact]
    public async Task Notices_go_at_once_or_in_a_digest_at_its_time()
    {
        // Ops takes notices immediately; Boss takes a digest and a daily summary, both at 07:30.
        await _host.OkAsync<NotificationSettingsDto>(NotificationsCommands.SaveSettings, new NotificationSettingsSaveRequest(
            Settings(Person("Ops", "ops@example.org", "Immediate"), Person("Boss", "boss@example.org", "Digest", summary: true)), null, false));
        // Of the registered channels, the one named "email" is used. Its SendAsync only queues:
        // nothing arrives until the worker makes a pass.
        var email = _host.Services.GetServices<INotificationChannel>().Single(c => c.Name == "email");
        var worker = _host.Services.GetRequiredService<NotificationOutboxWorker>();

        foreach (var job in new[] { "Documents", "Mail" })
        {
            // One Error notice for each job, stamped with the current clock time.
            await email.SendAsync(new Notification(NotificationSeverity.Error, job + ": Failed", "disk full", job, Guid.NewGuid(), _clock.Now, "Failed", [job]), default);
        }
        // At 06:00, the pass delivers the two notices to Ops; Boss's digest time has not come, so
        // their notices stay held.
        await worker.RunOnceAsync(default);
        Assert.Equal(["ops@example.org", "ops@example.org"], Recipients());

        // 06:00 plus 1.5 hours is 07:30, Boss's digest and summary time.
        _clock.Now = _clock.Now.AddHours(1.5);
        await worker.RunOnceAsync(default);
        // A second pass at the same time must not send the digest or the summary again: the next
        // assertion expects exactly two mails for Boss.
        await worker.RunOnceAsync(default);

        // Recipients() sorts the addresses, so Boss's digest and summary come before the two
        // earlier mails to Ops.
        Assert.Equal(["boss@example.org", "boss@example.org", "ops@example.org", "ops@example.org"], Recipients());
        // The summary counts 0 runs, because the notices were sent straight to the channel and no
        // job run was recorded.
        Assert.Contains(Mails(), m => m.Subject.StartsWith("[Backup] Summary 2026-12-07 — 0 run(s), 0 failed", StringComparison.Ordinal));
        // The digest is the only mail whose subject counts notices; both held failures are in it,
        // and the subject carries their severity.
        var digest = Mails().Single(m => m.Subject.Contains("notice(s)"));
        Assert.StartsWith("[Backup] Error — 2 notice(s)", digest.Subject);
        Assert.Contains("Job: Documents", digest.TextBody);
        Assert.Contains("Job: Mail", digest.TextBody);
    }

    // A digest that the mail server refuses at its time is sent at the next pass that reaches it, not the next day.
    [Fact]
    public async Task A_digest_not_sent_at_its_time_goes_at_the_next_pass()
    {
        // Only a digest person is configured, so no mail may leave before 07:30.
        await _host.OkAsync<NotificationSettingsDto>(NotificationsCommands.SaveSettings, new NotificationSettingsSaveRequest(
            Settings(Person("Boss", "boss@example.org", "Digest")), null, false));
        var email = _host.Services.GetServices<INotificationChannel>().Single(c => c.Name == "email");
        var worker = _host.Services.GetRequiredService<NotificationOutboxWorker>();
        var store = _host.Services.GetRequiredService<IServiceSettingsStore>();
        await email.SendAsync(new Notification(NotificationSeverity.Error, "Documents: Failed", "disk full", "Documents", Guid.NewGuid(), _clock.Now, "Failed", ["Documents"]), default);

        // Binding to port 0 gets a free loopback port. Stopping the listener right away leaves
        // nothing listening there, so connections to it are refused.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var unreachable = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // Writes the port straight into the stored settings section. The section exists because it
        // was saved above, which is why s! is used.
        await store.UpdateAsync<NotificationSettings>(NotificationSettings.Section, s => Task.FromResult(s! with { Port = unreachable }), default);
        _clock.Now = _clock.Now.AddHours(1.5);
        await worker.RunOnceAsync(default);
        // The refused connection leaves the digest unsent.
        Assert.Empty(Mails());

        // Points the settings back at the working SMTP server.
        await store.UpdateAsync<NotificationSettings>(NotificationSettings.Section, s => Task.FromResult(s! with { Port = _port }), default);
        // At 07:31 the digest time has passed, yet the held digest still goes out on this pass.
        _clock.Now = _clock.Now.AddMinutes(1);
        await worker.RunOnceAsync(default);
        Assert.Equal(["boss@example.org"], Recipients());
    }

    /// <summary>
    /// Loads every .eml file in the folder; the order of the files is not defined.
    /// </summary>
    List<MimeKit.MimeMessage> Mails() => [.. Directory.GetFiles(_mails, "*.eml").Select(f => MimeKit.MimeMessage.Load(f))];

    /// <summary>
    /// Sorted so that assertions do not depend on file order. Single throws if a message has more
    /// than one To address.
    /// </summary>
    List<string> Recipients() => [.. Mails().Select(m => m.To.Mailboxes.Single().Address).Order()];

    /// <summary>
    /// Turns the event log off and email on, and uses loopback, this instance's port and the "None"
    /// security mode; 36 is the StaleHours value read back in the first test.
    /// </summary>
    NotificationSettingsDto Settings(params NotificationPersonDto[] people) =>
        new(EventLog: false, EmailEnabled: true, "127.0.0.1", _port, "None", "", false, "backup@example.org", "Text", "en", 36, people);

    /// <summary>
    /// Guid.Empty lets the save assign the id; every day of the week is listed, and 07:30 serves as
    /// both the digest and the summary time.
    /// </summary>
    static NotificationPersonDto Person(string name, string address, string delivery, bool summary = false) =>
        new(Guid.Empty, name, address, true, NotificationSituations.Urgent, delivery, "07:30", summary, "07:30",
            [.. Enum.GetNames<DayOfWeek>()], false, "22:00", "07:00");

    sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        /// <summary>
        /// Returns the settable Now, so the test moves time by assigning it.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => Now;

        /// <summary>
        /// Local times such as "07:30" are read in UTC, the same zone as Now.
        /// </summary>
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;

        // The worker's passes are the test's to make.
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            base.CreateTimer(callback, state, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }
}
