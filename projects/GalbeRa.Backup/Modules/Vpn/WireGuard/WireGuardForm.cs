using System.Globalization;
using System.Text;
using GalbeRa.Backup.Modules.Vpn.Contracts;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// The form of the console (one interface, one server) and the configuration text it stands for. The form never
/// receives a stored secret back: a blank private or preshared key keeps the one of the stored configuration.
/// </summary>
public static class WireGuardForm
{
    /// <summary>The fields of <paramref name="configuration"/>, and what the form cannot hold of it, if anything.</summary>
    public static (WireGuardFields Fields, VpnIssue? Issue) FromConf(TunnelConfiguration configuration)
    {
        // The form holds one peer; any further peer is reported as lost below.
        ArgumentNullException.ThrowIfNull(configuration);
        var iface = configuration.Interface;
        var peer = configuration.Peers.FirstOrDefault();
        var fields = new WireGuardFields(
            string.Join(", ", iface.Addresses),
            string.Join(", ", iface.DnsServers.Concat(iface.DnsSearchDomains)),
            iface.PrivateKey?.ToBase64String() ?? "",
            peer?.Endpoint ?? "",
            peer?.PublicKey?.ToBase64String() ?? "",
            peer?.PresharedKey?.ToBase64String() ?? "",
            peer?.PersistentKeepalive,
            string.Join(", ", peer?.AllowedIps ?? []));

        // Only the first thing the form would drop is reported, in this order of precedence; the
        // fields are returned either way.
        string? lost = configuration.Peers.Count > 1 ? "Peer"
            : iface.ListenPort is not null ? "ListenPort"
            : iface.Mtu is not null ? "MTU"
            : peer?.FallbackPort is not null ? "FallbackPort"
            : null;
        return (fields, lost is null ? null : new VpnIssue("Form_Unsupported", 0, lost));
    }

    /// <summary>
    /// The configuration text of <paramref name="fields"/>, blank secrets taken from <paramref name="storedText"/>;
    /// or null and the problems when a value would break the text (a line break, a comment) or a secret is missing.
    /// </summary>
    public static (string? Text, IReadOnlyList<VpnIssue> Problems) ToConf(WireGuardFields fields, string? storedText)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var problems = new List<VpnIssue>();
        // Every field is checked before any early return, so all bad values are reported together.
        string privateKey = Value(fields.PrivateKey, "PrivateKey", problems);
        string presharedKey = Value(fields.PresharedKey, "PresharedKey", problems);
        string address = Value(fields.Address, "Address", problems);
        string dns = Value(fields.Dns, "DNS", problems);
        string endpoint = Value(fields.Endpoint, "Endpoint", problems);
        string serverKey = Value(fields.ServerPublicKey, "PublicKey", problems);
        string allowedIps = Value(fields.AllowedIps, "AllowedIPs", problems);

        // The stored text is parsed only when a secret is blank. A blank preshared key with
        // nothing stored stays blank, and its line is left out.
        if (storedText is not null && (privateKey.Length == 0 || presharedKey.Length == 0))
        {
            using var stored = ConfParser.Parse("stored", storedText);
            if (privateKey.Length == 0)
            {
                privateKey = stored.Configuration?.Interface.PrivateKey?.ToBase64String() ?? "";
            }
            if (presharedKey.Length == 0)
            {
                presharedKey = stored.Configuration?.Peers.FirstOrDefault()?.PresharedKey?.ToBase64String() ?? "";
            }
        }

        // The private key is required; the preshared key is optional.
        if (privateKey.Length == 0)
        {
            problems.Add(new VpnIssue("Tunnel_PrivateKeyRequired", 0, "PrivateKey"));
        }
        if (problems.Count > 0)
        {
            return (null, problems);
        }

        var text = new StringBuilder("[Interface]\n");
        Line(text, "PrivateKey", privateKey);
        Line(text, "Address", address);
        Line(text, "DNS", dns);
        text.Append("\n[Peer]\n");
        Line(text, "PublicKey", serverKey);
        Line(text, "PresharedKey", presharedKey);
        Line(text, "AllowedIPs", allowedIps);
        Line(text, "Endpoint", endpoint);
        // Invariant culture keeps the number free of group separators, so 25 gives "25".
        Line(text, "PersistentKeepalive", fields.Keepalive?.ToString(CultureInfo.InvariantCulture) ?? "");
        return (text.ToString(), problems);
    }

    /// <summary>The trimmed value; one that would end its line or start a comment is a problem.</summary>
    private static string Value(string? value, string key, List<VpnIssue> problems)
    {
        value = value?.Trim() ?? "";
        // Control characters include CR and LF, which would end the line. '#' would start a
        // comment, and brackets would read as a section header, but Endpoint keeps them for a
        // bracketed IPv6 address such as [2001:db8::1]:51820.
        if (value.Any(ch => char.IsControl(ch) || ch == '#' || (ch is '[' or ']' && key != "Endpoint")))
        {
            problems.Add(new VpnIssue("Conf_ValueInvalid", 0, key));
            // The empty result never reaches the text: any problem makes ToConf return null.
            return "";
        }
        return value;
    }

    private static void Line(StringBuilder text, string key, string value)
    {
        // An empty value leaves out the whole key line.
        if (value.Length > 0)
        {
            text.Append(key).Append(" = ").Append(value).Append('\n');
        }
    }
}
