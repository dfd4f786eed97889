using System.Globalization;
using System.Text;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// Produces the text of a standard configuration file while preserving the
/// tunnel display name and the fallback port as comment lines.
/// </summary>
public static class ConfWriter
{
    private const char NewLine = '\n';
    private const string UnsafeValueMessage
        = "The configuration contains a value that cannot be written safely; validate it first.";

    /// <summary>
    /// Renders the configuration as a standard, self-contained configuration
    /// file.
    /// </summary>
    public static string Write(TunnelConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // The builder is local, so any throw below discards the partial text and the caller never
        // receives half a file.
        var builder = new StringBuilder(512);
        var iface = configuration.Interface;

        // The display name is stored as a comment line the driver ignores, so
        // the file stays standard.
        if (configuration.DisplayName is not null)
        {
            // Only the normalized form is checked and written. A display name that fails
            // validation aborts the whole write instead of being dropped.
            var displayName = TunnelDisplayName.Normalize(configuration.DisplayName);
            if (!TunnelDisplayName.IsValid(displayName))
            {
                throw Unsafe();
            }

            // This produces a line such as "# VpnConnect:DisplayName = Home". It sits above
            // [Interface], where the driver reads it as a comment.
            builder.Append('#').Append(' ').Append("VpnConnect:").Append("DisplayName")
                .Append(' ').Append('=').Append(' ').Append(displayName).Append(NewLine);
        }

        // The section header is written even when every interface field is null, because a file
        // has exactly one [Interface] section.
        builder.Append("[Interface]").Append(NewLine);
        AppendKey(builder, "PrivateKey", iface.PrivateKey);
        AppendValue(builder, "ListenPort", iface.ListenPort);
        // Canonical throws on the first invalid entry, so one bad address fails the whole
        // configuration.
        AppendList(builder, "Address", Canonical(iface.Addresses, CanonicalAddress));
        AppendList(builder, "DNS", Canonical(iface.DnsServers, CanonicalIpAddress)
            .Concat(Canonical(iface.DnsSearchDomains, CanonicalHostName)));
        AppendValue(builder, "MTU", iface.Mtu);

        foreach (var peer in configuration.Peers)
        {
            // The blank line only separates sections. Every key that follows belongs to this
            // [Peer] header until the next one.
            builder.Append(NewLine).Append("[Peer]").Append(NewLine);
            AppendKey(builder, "PublicKey", peer.PublicKey);
            AppendKey(builder, "PresharedKey", peer.PresharedKey);
            AppendList(builder, "AllowedIPs", Canonical(peer.AllowedIps, CanonicalAddress));
            // A null or blank endpoint omits the line. Any other value must pass CanonicalEndpoint
            // or the write throws.
            if (!string.IsNullOrWhiteSpace(peer.Endpoint))
            {
                builder.Append("Endpoint").Append(' ').Append('=')
                    .Append(' ').Append(CanonicalEndpoint(peer.Endpoint)).Append(NewLine);
            }

            // The port is written inside the peer's section so that reading the file back ties it
            // to this peer.
            if (peer.FallbackPort is int fallbackPort)
            {
                builder.Append('#').Append(' ').Append("VpnConnect:").Append("FallbackPort")
                    .Append(' ').Append('=').Append(' ')
                    .Append(fallbackPort.ToString(CultureInfo.InvariantCulture)).Append(NewLine);
            }

            AppendValue(builder, "PersistentKeepalive", peer.PersistentKeepalive);
        }

        return builder.ToString();
    }

    /// <summary>Renders the configuration UTF-8 encoded, without a byte order mark.</summary>
    public static byte[] WriteUtf8(TunnelConfiguration configuration)
        => Encoding.UTF8.GetBytes(Write(configuration));

    /// <summary>
    /// Returns the non-empty elements canonicalised, in their original order.
    /// A blank element that still carries a control character is kept so that
    /// it is rejected. A value that is not a valid network name cannot be
    /// canonicalised and the whole list is rejected — writing it anyway could
    /// truncate a runtime value at a control character or a <c>#</c>.
    /// </summary>
    private static List<string> Canonical(IReadOnlyList<string> values, Func<string, string> canonical)
        => values.Where(value => !string.IsNullOrWhiteSpace(value) || value is not null && value.Any(char.IsControl))
            .Select(canonical).ToList();

    /// <summary><c>address[/prefix]</c>, verified.</summary>
    private static string CanonicalAddress(string value)
        => NetworkSyntax.TryFormatAddressWithPrefix(RequireSafe(value), out var canonical)
            ? canonical : throw Unsafe();

    /// <summary>A literal address without a prefix, verified.</summary>
    private static string CanonicalIpAddress(string value)
        => NetworkSyntax.TryFormatIpAddress(RequireSafe(value), out var canonical)
            ? canonical : throw Unsafe();

    /// <summary>A host name, verified.</summary>
    private static string CanonicalHostName(string value)
    {
        // Host names are not reformatted. The trimmed text is returned with its case preserved.
        var name = RequireSafe(value);
        if (!NetworkSyntax.IsHostName(name))
        {
            throw Unsafe();
        }

        return name;
    }

    /// <summary><c>host:port</c> or <c>[address]:port</c>, verified.</summary>
    private static string CanonicalEndpoint(string value)
        => NetworkSyntax.TryFormatEndpoint(RequireSafe(value, allowBrackets: true), out var canonical)
            ? canonical : throw Unsafe();

    /// <summary>
    /// Canonicalises a network value for writing. The round trip through the
    /// <b>separate</b> network parser rejects anything that is not a valid
    /// name. Control characters and <c>#</c> are also rejected in their own
    /// right, regardless of that verdict, because writing a line terminator or
    /// the comment character into a value could run the rest of it together
    /// with the next line at runtime.
    /// </summary>
    private static string RequireSafe(string value, bool allowBrackets = false)
    {
        // A null element is rejected here rather than silently skipped.
        if (value is null)
        {
            throw Unsafe();
        }

        // Brackets are only legitimate inside an endpoint, where they enclose
        // an IPv6 address.
        foreach (var ch in value)
        {
            // The scan runs on the untrimmed value, so a control character at either end still
            // rejects it before Trim could hide it.
            if (char.IsControl(ch) || ch == '#' || (!allowBrackets && ch is '[' or ']'))
            {
                throw Unsafe();
            }
        }

        // Trimming happens only after the check. The value returned to the parser has no
        // surrounding whitespace.
        return value.Trim();
    }

    /// <summary>The shared "cannot write this value" error.</summary>
    private static ArgumentException Unsafe() => new(UnsafeValueMessage, "configuration");

    private static void AppendKey(StringBuilder builder, string key, TunnelKey? value)
    {
        if (value is not null)
        {
            builder.Append(key).Append(' ').Append('=').Append(' ')
                .Append(value.ToBase64String()).Append(NewLine);
        }
    }

    private static void AppendValue(StringBuilder builder, string key, int? value)
    {
        if (value is not null)
        {
            builder.Append(key).Append(' ').Append('=').Append(' ')
                .Append(value.Value.ToString(CultureInfo.InvariantCulture)).Append(NewLine);
        }
    }

    private static void AppendList(StringBuilder builder, string key, IEnumerable<string>? values)
    {
        // A null sequence counts as empty, and an empty list writes no key line at all.
        var list = values?.ToList() ?? [];
        if (list.Count > 0)
        {
            builder.Append(key).Append(' ').Append('=').Append(' ')
                .AppendJoin(", ", list).Append(NewLine);
        }
    }
}
