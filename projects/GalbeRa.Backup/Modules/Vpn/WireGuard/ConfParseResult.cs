namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// The outcome of <see cref="ConfParser.Parse"/>: the configuration read, with
/// the errors and warnings found on the way.
/// </summary>
/// <remarks>
/// <see cref="Configuration"/> is also given when there are errors, as long as
/// the file has an <c>[Interface]</c> section — a value that could not be read
/// is then simply missing from it. Disposing the result zeroes its keys.
/// </remarks>
public sealed class ConfParseResult : IDisposable
{
    /// <summary>
    /// The result owns the keys held by the configuration. Whoever receives it must dispose it once
    /// done, and that zeroes them. The lists are kept as given, and errors with a configuration are
    /// still a failure.
    /// </summary>
    public ConfParseResult(TunnelConfiguration? configuration, IReadOnlyList<ConfIssue> errors, IReadOnlyList<ConfIssue> warnings)
    {
        Configuration = configuration;
        Errors = errors;
        Warnings = warnings;
    }

    /// <summary>The configuration read, or <see langword="null"/> when the file could not be read at all.</summary>
    public TunnelConfiguration? Configuration { get; }

    /// <summary>Problems that make the configuration unusable, in line order.</summary>
    public IReadOnlyList<ConfIssue> Errors { get; }

    /// <summary>Problems that were set aside: the configuration works without what they concern.</summary>
    public IReadOnlyList<ConfIssue> Warnings { get; }

    /// <summary>True when a configuration was read without any error.</summary>
    public bool Succeeded => Errors.Count == 0 && Configuration is not null;

    /// <summary>Zeroes every key of <see cref="Configuration"/>.</summary>
    public void Dispose() => Configuration?.Dispose();
}
