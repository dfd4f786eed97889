using System.Globalization;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Infrastructure.Logging;
using Serilog.Events;
using Serilog.Formatting;

namespace GalbeRa.Backup.Service;

/// <summary>
/// The service's log on disk: one sealed line per entry, one entry per line. Serilog keeps
/// the file rotation and its size limit; <see cref="EncryptedServiceLog"/> reads them back.
/// </summary>
internal sealed class EncryptedLogFormatter : ITextFormatter
{
    private readonly EncryptedServiceLog _log;

    public EncryptedLogFormatter(EncryptedServiceLog log) => _log = log;

    public void Format(LogEvent logEvent, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        ArgumentNullException.ThrowIfNull(output);

        // A missing or non-string SourceContext becomes an empty source rather than null.
        var source = logEvent.Properties.TryGetValue("SourceContext", out var value)
            && value is Serilog.Events.ScalarValue { Value: string context }
            ? context
            : string.Empty;
        // Invariant culture keeps the rendered message the same on every machine locale. The
        // exception text is null when the event has none.
        var entry = new LogEntryDto(
            logEvent.Timestamp,
            logEvent.Level.ToString(),
            source,
            logEvent.RenderMessage(CultureInfo.InvariantCulture),
            logEvent.Exception?.ToString());

        // One WriteLine per entry keeps the one-line-per-entry rule the reader relies on.
        output.WriteLine(_log.Encrypt(entry));
    }
}
