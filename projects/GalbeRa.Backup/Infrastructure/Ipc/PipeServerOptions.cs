using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using GalbeRa.Backup.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GalbeRa.Backup.Infrastructure.Ipc;

/// <summary>
/// Declarative knobs for the pipe listener, so they are configurable
/// without a recompile. Every field has a default.
/// </summary>
public sealed class PipeServerOptions
{
    /// <summary>
    /// Bound from this configuration section. Any key the section omits keeps the default below.
    /// </summary>
    public const string SectionName = "Backup:Pipe";

    /// <summary>The name of the pipe the listener opens.</summary>
    public string Name
    {
        get;
        set;
    } = "GalbeRa.Backup";

    /// <summary>Concurrent callers the server will serve.</summary>
    public int MaxConnections
    {
        get;
        set;
    } = 8;

    /// <summary>Concurrent callers one account may hold, inside that overall
    /// pool.</summary>
    public int MaxPendingPerAccount
    {
        get;
        // With the defaults, one account may hold 6 of the 8 slots, so at least 2 stay open to
        // other accounts.
        set;
    } = 6;

    /// <summary>How long a caller has to finish a request.</summary>
    public TimeSpan RequestTimeout
    {
        get;
        set;
    } = TimeSpan.FromSeconds(3);
}
