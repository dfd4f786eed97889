using GalbeRa.Backup.Application.Abstractions;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>
/// One notice held for one active person, written for them alone.
/// </summary>
internal sealed record HeldNotice(
    Guid PersonId,
    Notification Notification);

/// <summary>
/// What is collected between runs, and what was last told. Its own document under the
/// service's settings.
/// </summary>
/// <remarks>
/// Each person keeps their own held notices, last digest and last summary.
/// </remarks>
internal sealed record NotificationOutbox
{
    /// <summary>
    /// The key this outbox is stored under among the service's settings. Renaming it leaves an
    /// outbox saved under the old key unread, so held notices, digests and summaries would start
    /// again empty.
    /// </summary>
    public const string Section = "notifications.outbox";

    /// <summary>A person's collected notices are kept to this many; the oldest fall.</summary>
    public const int MaxPerPerson = 200;

    /// <summary>The notices last collected for each person, in journal order.</summary>
    public IReadOnlyList<HeldNotice> Held { get; init; } = [];

    /// <summary>The collection digest last sent to each person, for the next one to compare against.</summary>
    public IReadOnlyDictionary<Guid, string> LastDigest { get; init; } = new Dictionary<Guid, string>();

    /// <summary>The notification summary last sent to each person.</summary>
    public IReadOnlyDictionary<Guid, string> LastSummary { get; init; } = new Dictionary<Guid, string>();
}
