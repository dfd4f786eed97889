using System.Globalization;
using GalbeRa.Backup.Application.Ipc;
using GalbeRa.Backup.Modules.Notifications.Contracts;
using GalbeRa.Backup.Resources;
using MimeKit;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>
/// The notification settings as the service keeps them (section <see cref="Section"/>): the channels, the mail
/// server and the roster. The SMTP password is in the secret store; only its id is here.
/// </summary>
internal sealed record NotificationSettings
{
    public const string Section = "notifications";

    /// <summary>The roster holds at most this many people (the console's limit too).</summary>
    public const int MaxPeople = 20;

    /// <summary>The Windows event log; there is none elsewhere.</summary>
    public bool EventLog { get; init; } = OperatingSystem.IsWindows();

    public bool EmailEnabled { get; init; }

    public string Host { get; init; } = string.Empty;

    /// <summary>
    /// The submission port, paired with the StartTls default.
    /// </summary>
    public int Port { get; init; } = 587;

    /// <summary><c>StartTls</c> or <c>None</c>.</summary>
    public string Security { get; init; } = "StartTls";

    public string UserName { get; init; } = string.Empty;

    public Guid? PasswordId { get; init; }

    public string From { get; init; } = string.Empty;

    /// <summary><c>Html</c> or <c>Text</c>.</summary>
    public string Format { get; init; } = "Html";

    /// <summary>An interface language tag, or empty for the system's.</summary>
    public string Language { get; init; } = string.Empty;

    public IReadOnlyList<NotificationPerson> People { get; init; } = [];

    /// <summary>The older shape: bare addresses, each told of the urgent situations at once.</summary>
    public IReadOnlyList<string>? Recipients { get; init; }

    /// <summary>The settings in the current shape: older recipient addresses become people of the roster.</summary>
    public NotificationSettings Migrated()
    {
        // A null roster counts as empty.
        var people = People ?? [];
        // Only an empty roster is filled from the old addresses. Once people exist, leftover
        // recipients are dropped unread.
        if (Recipients is { Count: > 0 } addresses && people.Count == 0)
        {
            people = [.. addresses.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => new NotificationPerson { Name = a.Trim(), Address = a.Trim() })];
        }

        // Recipients is cleared, so saving the result ends the old shape.
        return this with { People = people, Recipients = null };
    }

    public NotificationSettingsDto ToDto(int? staleHours) =>
        new(EventLog, EmailEnabled, Host, Port, Security, UserName, PasswordId is not null, From, Format, Language,
            staleHours, [.. People.Select(p => p.ToDto())]);

    /// <summary>Checks what the console sent and builds the settings from it, password id left to the caller.</summary>
    /// <exception cref="IpcInvalidRequestException">A <c>notifications.*</c> code names what is wrong.</exception>
    public static NotificationSettings Validate(NotificationSettingsDto dto, bool havePassword)
    {
        Require(dto is not null, "invalid-request");
        // StaleHours is absent or from 1 to 8784, the hours of a leap year.
        Require(dto!.Security is "StartTls" or "None" && dto.Format is "Html" or "Text"
                && InterfaceLanguages.IsChoice(dto.Language ?? string.Empty)
                && dto.StaleHours is null or > 0 and <= 24 * 366,
            "notifications.option-invalid");

        // Host, sender and login are trimmed before checking, so surrounding spaces never reach
        // the store.
        var host = (dto.Host ?? string.Empty).Trim();
        var from = (dto.From ?? string.Empty).Trim();
        var user = (dto.UserName ?? string.Empty).Trim();
        // With mail off, server and sender are kept as typed, unchecked.
        if (dto.EmailEnabled)
        {
            // 253 is the longest DNS name. CheckHostName also accepts IP addresses.
            Require(host.Length is > 0 and <= 253 && Uri.CheckHostName(host) != UriHostNameType.Unknown
                    && dto.Port is > 0 and <= 65535 && user.Length <= 256,
                "notifications.server-invalid");
            Require(IsAddress(from), "notifications.from-invalid");
        }

        // A password over a plain connection would travel in clear.
        Require(!havePassword || dto.Security == "StartTls", "notifications.smtp-insecure");

        var people = dto.People ?? [];
        Require(people.Count <= MaxPeople, "notifications.people-too-many");
        foreach (var person in people)
        {
            // Days must be enum names in exact case. "Monday" passes and "monday" fails. "1",
            // which Enum.TryParse would accept, is refused.
            Require(person is not null
                    && !string.IsNullOrWhiteSpace(person.Name) && person.Name.Trim().Length <= 100
                    && IsAddress(person.Address?.Trim() ?? string.Empty)
                    && person.Situations is not null && person.Situations.All(NotificationSituations.All.Contains)
                    && person.Delivery is "Immediate" or "Digest"
                    && person.Days is not null && person.Days.All(d => Enum.TryParse<DayOfWeek>(d, false, out _) && !int.TryParse(d, out _))
                    && new[] { person.DigestTime, person.SummaryTime, person.QuietFrom, person.QuietTo }.All(IsTime),
                "notifications.person-invalid");
        }
        // Ids must be unique among the non-empty ones. Any number of empty ids are new people and
        // get fresh ids below.
        Require(people.Select(p => p.Id).Where(id => id != Guid.Empty).Distinct().Count() == people.Count(p => p.Id != Guid.Empty),
            "notifications.person-invalid");

        // Situations and Days are deduplicated ordinally, and names and addresses are stored
        // trimmed.
        return new NotificationSettings
        {
            EventLog = dto.EventLog,
            EmailEnabled = dto.EmailEnabled,
            Host = host,
            Port = dto.Port,
            Security = dto.Security,
            UserName = user,
            From = from,
            Format = dto.Format,
            Language = dto.Language ?? string.Empty,
            People =
            [
                .. people.Select(p => new NotificationPerson
                {
                    Id = p.Id == Guid.Empty ? Guid.NewGuid() : p.Id,
                    Name = p.Name.Trim(),
                    Address = p.Address.Trim(),
                    Active = p.Active,
                    Situations = [.. p.Situations.Distinct(StringComparer.Ordinal)],
                    Delivery = p.Delivery,
                    DigestTime = p.DigestTime,
                    DailySummary = p.DailySummary,
                    SummaryTime = p.SummaryTime,
                    Days = [.. p.Days.Distinct(StringComparer.Ordinal)],
                    QuietHours = p.QuietHours,
                    QuietFrom = p.QuietFrom,
                    QuietTo = p.QuietTo,
                }),
            ],
        };
    }

    /// <summary>The language the notices are written in: the configured one, else the system's, else English.</summary>
    public CultureInfo ResolveCulture() => InterfaceLanguages.Resolve(Language, CultureInfo.InstalledUICulture);

    /// <summary>A time of day written <c>HH:mm</c>.</summary>
    /// <exception cref="FormatException">It is not.</exception>
    public static TimeOnly ParseTime(string text) => TimeOnly.ParseExact(text, "HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Hours must have exactly two digits: "09:30" passes, while "9:30" and null fail.
    /// </summary>
    private static bool IsTime(string? text) =>
        TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// At most 254 characters. MimeKit also parses a "Name &lt;user@host&gt;" form, and the mailbox
    /// part must hold an '@'.
    /// </summary>
    private static bool IsAddress(string text) =>
        text.Length is > 0 and <= 254 && MailboxAddress.TryParse(text, out var address) && address.Address.Contains('@');

    private static void Require(bool condition, string code)
    {
        if (!condition)
        {
            throw new IpcInvalidRequestException(code);
        }
    }
}
