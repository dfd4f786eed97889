using System.Diagnostics;
using System.Globalization;
using Serilog.Core;
using Serilog.Events;

namespace GalbeRa.Backup.Service;

/// <summary>
/// Mirror the important service messages in the Windows event viewer so that an administrator
/// sees the faults without opening the application.
/// </summary>
internal sealed class WindowsEventLogSink : ILogEventSink
{
    private const string Source = "GalbeRa.Backup";

    public void Emit(LogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);

        // Only Warning and above is written, and nothing is written off Windows, where EventLog is
        // unavailable.
        if (!OperatingSystem.IsWindows() || logEvent.Level < LogEventLevel.Warning)
        {
            return;
        }

        try
        {
            var message = logEvent.RenderMessage(CultureInfo.InvariantCulture);
            // This keeps the text under the event log's message size limit, which WriteEntry
            // rejects with an exception.
            if (message.Length > 30000) message = message[..30000];

            // Fatal also maps to Error.
            var type = logEvent.Level >= LogEventLevel.Error
                ? EventLogEntryType.Error
                : EventLogEntryType.Warning;

            // This fails when the source cannot be found or created, for example without rights.
            // The catch below absorbs that failure.
            EventLog.WriteEntry(Source, message, type, eventID: 4000);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or System.Security.SecurityException or ArgumentException)
        {
            // Never let a journal outage break a backup.
        }
    }
}
