/*
 * Background loop that, each minute, reads the notification settings and outbox and sends due
 * digests, notices held over quiet hours, and daily run summaries. It then removes what was sent
 * and stamps the day in one store update. Per-person date stamps in LastDigest and LastSummary
 * limit each digest and summary to once per local day. A failed send leaves its notices and stamp
 * untouched, so the next pass retries it. The outbox read at the start is used only for deciding;
 * the edits go through UpdateAsync against the stored copy.
 */
using System.Globalization;
using GalbeRa.Backup.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GalbeRa.Backup.Modules.Notifications;

/// <summary>
/// Sends what the outbox holds, once a minute: each person's digest at their digest time, the notices held over
/// an immediate person's quiet hours as soon as they may be messaged, and the daily summary of the runs at the
/// summary time. All in the person's local time, on their days, outside their quiet hours.
/// </summary>
internal sealed class NotificationOutboxWorker(
    IServiceScopeFactory scopes, IMailSender sender, TimeProvider time, ILogger<NotificationOutboxWorker> logger) : BackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Ticks follow the injected TimeProvider; the do-while runs the first pass at start,
            // before any tick.
            using var timer = new PeriodicTimer(Interval, time);
            do
            {
                // A failing pass is logged, and the loop waits for the next tick instead of
                // stopping the service.
                try
                {
                    await RunOnceAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogError(ex, "Notification outbox pass failed");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // End of service.
        }
    }

    /// <summary>One pass: sends whatever is due now and records it in the outbox.</summary>
    internal async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var store = services.GetRequiredService<IServiceSettingsStore>();
        var settings = ((await store.ReadAsync<NotificationSettings>(NotificationSettings.Section, cancellationToken)) ?? new()).Migrated();
        if (!settings.EmailEnabled)
        {
            return;
        }

        var now = time.GetUtcNow();
        var local = TimeZoneInfo.ConvertTime(now, time.LocalTimeZone);
        // This local date text is the stamp compared against LastDigest and LastSummary.
        var today = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var outbox = await store.ReadAsync<NotificationOutbox>(NotificationOutbox.Section, cancellationToken) ?? new NotificationOutbox();
        var culture = settings.ResolveCulture();
        var html = settings.Format == "Html";

        Dictionary<Guid, int> sent = [];
        Dictionary<Guid, string> digests = [];
        Dictionary<Guid, string> summaries = [];
        IReadOnlyList<SummaryRow>? rows = null;

        // People AllowsAt rejects are skipped whole, summary included. Because Due only asks that
        // the time has passed and today is unstamped, a digest set for 07:00 with quiet hours
        // until 08:00 goes out at the first pass after 08:00.
        foreach (var person in settings.People.Where(p => p.Active && p.AllowsAt(local)))
        {
            var mine = outbox.Held.Where(h => h.PersonId == person.Id).ToList();
            var digest = person.Delivery == "Digest";
            // For anyone not on Digest delivery this is always true. What they hold was kept back
            // by quiet hours or a failed send, and it goes out as soon as they can be messaged,
            // with no stamp recorded.
            var due = !digest || Due(person.DigestTime, outbox.LastDigest, person.Id);
            if (due && digest && mine.Count == 0)
            {
                // Passed even with nothing held: a notice arriving later waits for tomorrow's digest.
                digests[person.Id] = today;
            }

            // A failed send records nothing, so the notices stay held and the digest is retried a
            // minute later.
            if (due && mine.Count > 0 && await TrySendAsync(settings, person, MailComposer.Digest([.. mine.Select(h => h.Notification)], culture, html), cancellationToken))
            {
                // Only the count is kept; the update removes that many of the person's oldest
                // notices.
                sent[person.Id] = mine.Count;
                if (digest)
                {
                    digests[person.Id] = today;
                }
            }

            if (person.DailySummary && Due(person.SummaryTime, outbox.LastSummary, person.Id))
            {
                // Loaded once per pass and shared by every summary sent in it; it covers the 24
                // hours before now, not the calendar day.
                rows ??= await SummaryAsync(services, now - TimeSpan.FromDays(1), cancellationToken);
                if (await TrySendAsync(settings, person, MailComposer.Summary(rows, DateOnly.FromDateTime(local.DateTime), culture, html), cancellationToken))
                {
                    summaries[person.Id] = today;
                }
            }

            // Example: with SummaryTime 18:00, a pass at 18:00:40 local where the person's
            // LastSummary holds yesterday's date is due; the next pass sees today's stamp only if
            // this send succeeded.
            bool Due(string at, IReadOnlyDictionary<Guid, string> last, Guid id) =>
                TimeOnly.FromDateTime(local.DateTime) >= NotificationSettings.ParseTime(at) && last.GetValueOrDefault(id) != today;
        }

        // When nothing was sent or stamped, the store is not written.
        if (sent.Count + digests.Count + summaries.Count == 0)
        {
            return;
        }

        // Notices are only ever appended: what was sent is each person's oldest ones.
        await store.UpdateAsync<NotificationOutbox>(
            NotificationOutbox.Section,
            current =>
            {
                current ??= new NotificationOutbox();
                var skip = new Dictionary<Guid, int>(sent);
                List<HeldNotice> kept = [];
                foreach (var notice in current.Held)
                {
                    // Example: three notices were sent for a person who now holds five; the first
                    // three are dropped and the two later ones are kept.
                    if (skip.TryGetValue(notice.PersonId, out var left) && left > 0)
                    {
                        skip[notice.PersonId] = left - 1;
                        continue;
                    }

                    kept.Add(notice);
                }

                return Task.FromResult(current with
                {
                    Held = kept,
                    LastDigest = Merge(current.LastDigest, digests),
                    LastSummary = Merge(current.LastSummary, summaries),
                });
            },
            cancellationToken);
    }

    private async Task<bool> TrySendAsync(NotificationSettings settings, NotificationPerson person, MailContent content, CancellationToken cancellationToken)
    {
        try
        {
            await sender.SendAsync(settings, person.Address, content, cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Notification mail to person {Person} failed; retried at the next pass", person.Id);
            return false;
        }
    }

    /// <summary>The runs started since <paramref name="since"/>, oldest first.</summary>
    private static async Task<IReadOnlyList<SummaryRow>> SummaryAsync(IServiceProvider services, DateTimeOffset since, CancellationToken cancellationToken)
    {
        var names = (await services.GetRequiredService<IJobStore>().ListAsync(cancellationToken)).ToDictionary(j => j.Id, j => j.Name);
        // At most 1000 runs are requested from the store before filtering by start time.
        var runs = await services.GetRequiredService<IRunStore>().ListAsync(null, 1000, cancellationToken);
        return
        [
            .. runs.Where(r => r.StartedUtc >= since).OrderBy(r => r.StartedUtc).Select(r => new SummaryRow(
                names.GetValueOrDefault(r.JobId, r.JobId.ToString()),
                r.State,
                (r.Message ?? string.Empty).Split('\n', 2)[0].Trim() is var line && line.Length > 200 ? line[..200] : line)),
        ];
    }

    /// <summary>
    /// Copies the stored stamps and overwrites those of the people changed in this pass; everyone
    /// else keeps their earlier date.
    /// </summary>
    private static Dictionary<Guid, string> Merge(IReadOnlyDictionary<Guid, string> current, Dictionary<Guid, string> changes)
    {
        var merged = new Dictionary<Guid, string>(current);
        foreach (var (id, stamp) in changes)
        {
            merged[id] = stamp;
        }

        return merged;
    }
}
