namespace GalbeRa.Backup.Modules.AppAware;

/// <summary>
/// A stateful source, identified by its text form.
/// </summary>
/// <remarks>
/// A source is either a SQL Server database, a Hyper-V virtual machine, or a domain
/// controller's directory service.
/// </remarks>
/// <param name="Kind">Source kind.</param>
/// <param name="Instance">SQL Server instance; empty for the other kinds.</param>
/// <param name="Name">Database name; the virtual machine GUID for a Hyper-V source; <c>ntds</c> for a directory service.</param>
internal sealed record AppSource(string Kind, string Instance, string Name)
{
    /// <inheritdoc />
    public override string ToString() => Kind switch
    {
        "SqlServer" => $"sql:{Instance}/{Name}",
        "HyperV" => $"hyperv:{Name}",
        _ => "ad:ntds"
    };

    /// <summary>Reads an identification back to a source, or fails on an unknown form.</summary>
    /// <param name="text">Identification produced by <see cref="ToString" />.</param>
    /// <param name="source">Source, when recognised.</param>
    /// <returns><see langword="true" /> when the form is known.</returns>
    public static bool TryParse(string text, out AppSource? source)
    {
        source = null;
        // A null text is read as empty and surrounding spaces are ignored, so both end in a false
        // result.
        var value = (text ?? string.Empty).Trim();

        if (value.StartsWith("sql:", StringComparison.OrdinalIgnoreCase))
        {
            // Only the first slash splits; any further slash stays in the name, which IsDatabase
            // rejects, so "sql:A/b/c" fails.
            var parts = value[4..].Split('/', 2);
            if (parts is [{ } instance, { } name] && IsInstance(instance) && IsDatabase(name))
            {
                // The instance is upper-cased so equal sources compare and print alike; the
                // database name keeps its case.
                source = new AppSource("SqlServer", instance.ToUpperInvariant(), name);
            }
        }
        else if (value.StartsWith("hyperv:", StringComparison.OrdinalIgnoreCase)
                 && Guid.TryParse(value[7..], out var vmId))
        {
            // Any form Guid accepts, such as braced, is stored in upper-case D form, so ToString
            // always prints one text.
            source = new AppSource("HyperV", string.Empty, vmId.ToString("D").ToUpperInvariant());
        }
        else if (string.Equals(value, "ad:ntds", StringComparison.OrdinalIgnoreCase))
        {
            source = new AppSource("ActiveDirectory", string.Empty, "ntds");
        }

        return source is not null;
    }

    /// <summary>A SQL Server instance name: letters, digits, underscore, dollar, 16 at most.</summary>
    public static bool IsInstance(string name) =>
        name.Length is > 0 and <= 16 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '$' or '_');

    /// <summary>A database name, within what is accepted to be stored.</summary>
    public static bool IsDatabase(string name) =>
        name.Length is > 0 and <= 128 && name == name.Trim()
        && !name.Any(c => char.IsControl(c) || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|');
}
