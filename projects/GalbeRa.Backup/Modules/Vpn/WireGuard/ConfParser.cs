using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// Reads the text of a standard configuration file — the inverse of
/// <see cref="ConfWriter"/>, including the display name and fallback port it
/// keeps as <c># VpnConnect:</c> comment lines.
/// </summary>
/// <remarks>
/// <para>
/// Only the keys the tunnel service applies are accepted. A script
/// (<c>PreUp</c>, <c>PostUp</c>, <c>PreDown</c>, <c>PostDown</c>) or any other
/// key is refused rather than dropped: a tunnel that silently runs otherwise
/// than its file says is worse than one refused.
/// </para>
/// <para>
/// Values are kept in the canonical form <see cref="ConfWriter"/> writes, so
/// a written configuration reads back to the same configuration. An issue
/// never quotes a value, which may be key material.
/// </para>
/// </remarks>
public static class ConfParser
{
    /// <summary>The longest text read, in characters.</summary>
    public const int MaxLength = 64 * 1024;

    /// <summary>
    /// This prefix is matched case-insensitively, after the '#' and any spaces following it.
    /// </summary>
    private const string CommentPrefix = "VpnConnect:";
    private const string InterfaceName = "Interface";
    private const string PeerName = "Peer";
    /// <summary>
    /// This one code serves every unreadable value. The key name tells which value it was.
    /// </summary>
    private const string ValueInvalid = "Conf_ValueInvalid";

    /// <summary>The lowest MTU the adapter takes (the IPv4 minimum datagram).</summary>
    private const int MinMtu = 576;

    /// <summary>
    /// Keys are matched case-insensitively and then kept in this spelling. Seen, the switch in
    /// ReadKey and Require all rely on it.
    /// </summary>
    private static readonly string[] InterfaceKeys = ["PrivateKey", "ListenPort", "Address", "DNS", "MTU"];
    private static readonly string[] PeerKeys = ["PublicKey", "PresharedKey", "AllowedIPs", "Endpoint", "PersistentKeepalive"];
    /// <summary>
    /// Only these keys may be repeated, with their items accumulating across lines.
    /// </summary>
    private static readonly string[] ListKeys = ["Address", "DNS", "AllowedIPs"];
    /// <summary>
    /// These keys are recognised only so that they get their own error code instead of
    /// Conf_KeyUnknown.
    /// </summary>
    private static readonly string[] ScriptKeys = ["PreUp", "PostUp", "PreDown", "PostDown"];

    /// <summary>
    /// Reads <paramref name="text"/> as the configuration of the tunnel
    /// <paramref name="tunnelName"/>. Never throws for the content of the text.
    /// </summary>
    public static ConfParseResult Parse(string tunnelName, string? text)
    {
        ArgumentNullException.ThrowIfNull(tunnelName);

        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxLength)
        {
            ConfIssue issue = new(string.IsNullOrWhiteSpace(text) ? "Conf_Empty" : "Conf_TooLarge", 0);
            return new ConfParseResult(null, [issue], []);
        }

        var reader = new Reader();
        // The split is on '\n' only. The '\r' of a CRLF line is removed by the Trim below. Line
        // numbers start at 1.
        var lines = text.TrimStart('\uFEFF').Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            reader.ReadLine(lines[index].Trim(), index + 1);
        }

        return reader.Finish(tunnelName);
    }

    /// <summary>The state of one reading, line after line.</summary>
    private sealed class Reader
    {
        private readonly List<ConfIssue> _errors = [];
        private readonly List<ConfIssue> _warnings = [];
        private readonly List<Section> _peers = [];
        private Section? _interface;
        private Section? _current;
        private bool _skipping;
        private string? _displayName;

        private void Error(string code, int line, string? key = null) => _errors.Add(new ConfIssue(code, line, key));

        private void Warning(string code, int line, string? key = null) => _warnings.Add(new ConfIssue(code, line, key));

        public void ReadLine(string line, int number)
        {
            // Whole-line comments are handled before inline comments are stripped, so VpnConnect
            // lines reach ReadComment. They do so even inside a skipped section.
            if (line.StartsWith('#'))
            {
                ReadComment(line[1..].TrimStart(), number);
                return;
            }

            // Anything after '#' is a comment, as wg-quick reads it.
            var hash = line.IndexOf('#', StringComparison.Ordinal);
            if (hash >= 0)
            {
                line = line[..hash].TrimEnd();
            }

            if (line.Length == 0)
            {
                return;
            }

            // Headers are read before the skip check, so the next header always ends a skipped
            // section.
            if (line.StartsWith('['))
            {
                ReadSectionHeader(line, number);
                return;
            }

            // After a bad, duplicate or unknown header, its keys are dropped without errors of
            // their own. Only the header is reported.
            if (_skipping)
            {
                return;
            }

            var equals = line.IndexOf('=', StringComparison.Ordinal);
            // An index of 0 means an empty key name. With _current null, a key comes before any
            // header, since bad headers set _skipping instead.
            if (equals <= 0 || _current is null)
            {
                Error("Conf_LineInvalid", number);
                return;
            }

            // Only the first '=' splits the line, so base64 keys keep their trailing padding. For
            // example, "PublicKey = ab+c=" yields "ab+c=".
            ReadKey(line[..equals].TrimEnd(), line[(equals + 1)..].TrimStart(), number);
        }

        private void ReadSectionHeader(string line, int number)
        {
            _current = null;
            _skipping = true;
            if (!line.EndsWith(']'))
            {
                Error("Conf_LineInvalid", number);
                return;
            }

            var name = line[1..^1].Trim();
            if (name.Equals(InterfaceName, StringComparison.OrdinalIgnoreCase))
            {
                if (_interface is not null)
                {
                    Error("Conf_SectionDuplicate", number, InterfaceName);
                    return;
                }

                _current = _interface = new Section(number, isPeer: false);
            }
            else if (name.Equals(PeerName, StringComparison.OrdinalIgnoreCase))
            {
                _current = new Section(number, isPeer: true);
                _peers.Add(_current);
            }
            else
            {
                Error("Conf_SectionUnknown", number, name);
                return;
            }

            _skipping = false;
        }

        private void ReadKey(string rawKey, string value, int number)
        {
            var section = _current!;
            var key = Array.Find(section.IsPeer ? PeerKeys : InterfaceKeys,
                known => known.Equals(rawKey, StringComparison.OrdinalIgnoreCase));
            if (key is null)
            {
                var script = Array.Find(ScriptKeys, known => known.Equals(rawKey, StringComparison.OrdinalIgnoreCase));
                // The key is reported as named in the file, never its value.
                Error(script is null ? "Conf_KeyUnknown" : "Conf_ScriptRejected", number, script ?? rawKey);
                return;
            }

            // Lists may be spread over several lines; any other key says one thing once.
            var isList = ListKeys.Contains(key);
            // The key is marked seen before its value is checked. A bad value therefore still
            // counts as given, and Require does not report it twice.
            if (!section.Seen.Add(key) && !isList)
            {
                Error("Conf_KeyDuplicate", number, key);
                return;
            }

            if (value.Length == 0)
            {
                Error(ValueInvalid, number, key);
                return;
            }

            if (isList)
            {
                // A trailing or doubled comma yields an empty item. That item fails its parse and
                // is reported as an error.
                foreach (var item in value.Split(','))
                {
                    ReadListItem(section, key, item.Trim(), number);
                }

                return;
            }

            switch (key)
            {
                case "PrivateKey":
                    // Duplicates are refused above, so a key already held is never replaced.
                    section.PrivateKey = ReadTunnelKey(value, key, number);
                    break;
                case "PublicKey":
                    section.PublicKey = ReadTunnelKey(value, key, number);
                    break;
                case "PresharedKey":
                    section.PresharedKey = ReadTunnelKey(value, key, number);
                    break;
                case "Endpoint":
                    if (NetworkSyntax.TryFormatEndpoint(value, out var endpoint))
                    {
                        section.Endpoint = endpoint;
                    }
                    else
                    {
                        Error("Tunnel_EndpointInvalid", number, key);
                    }

                    break;
                case "ListenPort":
                    section.ListenPort = ReadNumber(value, 1, NetworkSyntax.MaxPort, key, number);
                    break;
                case "MTU":
                    // The accepted range is 576 to 65535.
                    section.Mtu = ReadNumber(value, MinMtu, ushort.MaxValue, key, number);
                    break;
                case "PersistentKeepalive":
                    // "off" is the wg spelling of no keepalive.
                    section.PersistentKeepalive = value.Equals("off", StringComparison.OrdinalIgnoreCase)
                        ? null
                        : ReadNumber(value, 0, ushort.MaxValue, key, number);
                    break;
            }
        }

        private void ReadListItem(Section section, string key, string item, int number)
        {
            switch (key)
            {
                case "Address":
                    // The parse provides the address checked below, and the format provides the
                    // canonical text stored. Both must succeed.
                    if (!NetworkSyntax.TryParseAddressWithPrefix(item, out var address, out _)
                        || !NetworkSyntax.TryFormatAddressWithPrefix(item, out var canonical))
                    {
                        Error("Tunnel_AddressInvalid", number, key);
                    }
                    else if (!IsDeviceAddress(address!))
                    {
                        Error("Tunnel_AddressNotDevice", number, key);
                    }
                    else
                    {
                        section.Addresses.Add(canonical);
                    }

                    break;
                case "AllowedIPs":
                    if (NetworkSyntax.TryFormatAddressWithPrefix(item, out var route))
                    {
                        section.AllowedIps.Add(route);
                    }
                    else
                    {
                        Error("Tunnel_AllowedIpInvalid", number, key);
                    }

                    break;
                default:
                    // DNS: a literal address is a server, a host name a search domain.
                    if (NetworkSyntax.TryFormatIpAddress(item, out var server))
                    {
                        section.DnsServers.Add(server);
                    }
                    else if (NetworkSyntax.IsHostName(item))
                    {
                        section.DnsSearchDomains.Add(item);
                    }
                    else
                    {
                        Error(ValueInvalid, number, key);
                    }

                    break;
            }
        }

        /// <summary>
        /// Reads the <c># VpnConnect:Name = value</c> lines <see cref="ConfWriter"/>
        /// writes. They only name things, so a bad one is set aside with a
        /// warning; any other comment is ignored.
        /// </summary>
        private void ReadComment(string comment, int number)
        {
            // Other comments are ignored without a warning.
            if (!comment.StartsWith(CommentPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var body = comment[CommentPrefix.Length..];
            var equals = body.IndexOf('=', StringComparison.Ordinal);
            if (equals < 0)
            {
                return;
            }

            var name = body[..equals].Trim();
            var value = body[(equals + 1)..].Trim();
            if (name.Equals("DisplayName", StringComparison.OrdinalIgnoreCase))
            {
                var displayName = TunnelDisplayName.Normalize(value);
                // The first valid DisplayName is kept, and any later one only draws a warning. The
                // value is normalised before it is checked.
                if (_displayName is not null || !TunnelDisplayName.IsValid(displayName))
                {
                    Warning(ValueInvalid, number, "DisplayName");
                    return;
                }

                _displayName = displayName;
            }
            else if (name.Equals("FallbackPort", StringComparison.OrdinalIgnoreCase))
            {
                // A fallback port belongs to the open [Peer] section. Outside one, in a skipped
                // section, repeated, or outside 1 to MaxPort, it is set aside.
                if (_current is not { IsPeer: true } peer || peer.FallbackPort is not null
                    || !TryReadNumber(value, 1, NetworkSyntax.MaxPort, out var port))
                {
                    Warning(ValueInvalid, number, "FallbackPort");
                    return;
                }

                peer.FallbackPort = port;
            }
        }

        private TunnelKey? ReadTunnelKey(string value, string key, int number)
        {
            if (TunnelKey.TryParse(value, out var tunnelKey))
            {
                return tunnelKey;
            }

            Error(ValueInvalid, number, key);
            return null;
        }

        private int? ReadNumber(string value, int min, int max, string key, int number)
        {
            if (TryReadNumber(value, min, max, out var result))
            {
                return result;
            }

            Error(ValueInvalid, number, key);
            return null;
        }

        /// <summary>
        /// Checks what the file as a whole must hold and builds the
        /// configuration, if there is an <c>[Interface]</c> to build it on.
        /// </summary>
        public ConfParseResult Finish(string tunnelName)
        {
            // No configuration will own the peer keys read so far, so they are zeroed here. The
            // per-section Require checks are skipped.
            if (_interface is null)
            {
                foreach (var peer in _peers)
                {
                    peer.PublicKey?.Dispose();
                    peer.PresharedKey?.Dispose();
                }

                Error("Conf_InterfaceMissing", 0);
                return new ConfParseResult(null, _errors, _warnings);
            }

            // Only keys never given are reported here. Bad values were reported where they were
            // read.
            Require(_interface, "PrivateKey", "Tunnel_PrivateKeyRequired");
            Require(_interface, "Address", "Tunnel_AddressRequired");
            foreach (var peer in _peers)
            {
                Require(peer, "PublicKey", "Tunnel_PeerPublicKeyRequired");
                Require(peer, "AllowedIPs", "Tunnel_AllowedIpsRequired");
            }

            // The configuration is built even when errors were found, and the keys move into it.
            // From then on, disposing the result zeroes them.
            var configuration = new TunnelConfiguration
            {
                Name = tunnelName,
                DisplayName = _displayName,
                Interface = new InterfaceSection
                {
                    PrivateKey = _interface.PrivateKey,
                    ListenPort = _interface.ListenPort,
                    Addresses = _interface.Addresses,
                    DnsServers = _interface.DnsServers,
                    DnsSearchDomains = _interface.DnsSearchDomains,
                    Mtu = _interface.Mtu,
                },
                Peers = _peers.Select(peer => new PeerSection
                {
                    PublicKey = peer.PublicKey,
                    PresharedKey = peer.PresharedKey,
                    Endpoint = peer.Endpoint,
                    FallbackPort = peer.FallbackPort,
                    AllowedIps = peer.AllowedIps,
                    PersistentKeepalive = peer.PersistentKeepalive,
                }).ToList(),
            };

            return new ConfParseResult(configuration, _errors, _warnings);
        }

        /// <summary>A required key never given — one given with a bad value is already reported.</summary>
        private void Require(Section section, string key, string code)
        {
            if (!section.Seen.Contains(key))
            {
                // A missing key is reported on the line of its section's header.
                Error(code, section.LineNumber, key);
            }
        }
    }

    /// <summary>An address the tunnel adapter can own: not unspecified, loopback, multicast or broadcast.</summary>
    private static bool IsDeviceAddress(IPAddress address)
        => !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any)
            && !IPAddress.IsLoopback(address) && !address.Equals(IPAddress.Broadcast)
            && !address.IsIPv6Multicast
            && !(address.AddressFamily == AddressFamily.InterNetwork
                && address.GetAddressBytes()[0] is >= 224 and <= 239);

    /// <summary>A base-10 number of ASCII digits within [<paramref name="min"/>, <paramref name="max"/>].</summary>
    private static bool TryReadNumber(string value, int min, int max, out int result)
    {
        result = 0;
        // The value must have one to five ASCII digits, with no sign or spaces, so the parse
        // cannot overflow. For example, "00080" reads as 80, "65536" fails the port maximum, and
        // "000080" fails on length.
        return value.Length is >= 1 and <= 5
            && value.All(char.IsAsciiDigit)
            && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result)
            && result >= min && result <= max;
    }

    /// <summary>One <c>[Interface]</c> or <c>[Peer]</c> section as read so far.</summary>
    private sealed class Section(int lineNumber, bool isPeer)
    {
        /// <summary>
        /// This is the header's line, used by Require.
        /// </summary>
        public int LineNumber { get; } = lineNumber;
        public bool IsPeer { get; } = isPeer;
        /// <summary>
        /// Seen holds the canonical key names from the key arrays, never the spelling found in the
        /// file.
        /// </summary>
        public HashSet<string> Seen { get; } = [];
        public TunnelKey? PrivateKey { get; set; }
        public TunnelKey? PublicKey { get; set; }
        public TunnelKey? PresharedKey { get; set; }
        public string? Endpoint { get; set; }
        public int? FallbackPort { get; set; }
        public int? ListenPort { get; set; }
        public int? Mtu { get; set; }
        public int? PersistentKeepalive { get; set; }
        public List<string> Addresses { get; } = [];
        public List<string> AllowedIps { get; } = [];
        public List<string> DnsServers { get; } = [];
        public List<string> DnsSearchDomains { get; } = [];
    }
}
