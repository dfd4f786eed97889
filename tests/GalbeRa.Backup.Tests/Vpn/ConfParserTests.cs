/*
 * Checks the WireGuard .conf reader against text written by ConfWriter, hand-edited wg-quick
 * files, broken files and metadata comments. Each issue is compared as "line:code:key", so both
 * the line numbers and the order of the issues are part of what is checked. Line-by-line problems
 * come first. Missing values follow, reported at the line of their section header. A file whose
 * sections can be read still yields a configuration even when it has errors. An unreadable file
 * yields none.
 */
using System.Security.Cryptography;
using GalbeRa.Backup.Modules.Vpn.WireGuard;

namespace GalbeRa.Backup.Tests.Vpn;

// The .conf reading that importing, checking and saving a VPN profile and opening its tunnel rest on.
public sealed class ConfParserTests
{
    /// <summary>
    /// A fresh random key of TunnelKey.Length bytes in Base64, so every key in a test differs from
    /// the others.
    /// </summary>
    static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(TunnelKey.Length));

    static string[] Codes(IEnumerable<ConfIssue> issues) => issues.Select(i => $"{i.LineNumber}:{i.Code}:{i.Key}").ToArray();

    [Fact]
    public void A_written_configuration_reads_back_to_the_same_configuration()
    {
        // The display name contains " = ", the key/value separator, so reading it back shows that
        // the writer keeps a value holding the separator.
        using var written = new TunnelConfiguration
        {
            Name = "office",
            DisplayName = "Bureau de Lyon = siège",
            Interface = new InterfaceSection
            {
                PrivateKey = TunnelKey.Parse(Key()),
                ListenPort = 51820,
                Addresses = ["10.8.0.2/24", "fd00::2/64"],
                DnsServers = ["10.8.0.1", "fd00::1"],
                DnsSearchDomains = ["corp.example"],
                Mtu = 1420,
            },
            Peers =
            [
                new PeerSection
                {
                    // The peer uses every optional field: a preshared key, a bracketed IPv6
                    // endpoint with its port, a fallback port and a keepalive.
                    PublicKey = TunnelKey.Parse(Key()),
                    PresharedKey = TunnelKey.Parse(Key()),
                    AllowedIps = ["10.8.0.0/24", "192.168.10.5/32"],
                    Endpoint = "[2001:db8::1]:51820",
                    FallbackPort = 443,
                    PersistentKeepalive = 25,
                },
            ],
        };
        var text = ConfWriter.Write(written);

        // The name passed here, not anything in the text, becomes Configuration.Name.
        using var parsed = ConfParser.Parse("office", text);

        // If parsing fails, the assertion message lists the error codes.
        Assert.True(parsed.Succeeded, string.Join(", ", Codes(parsed.Errors)));
        Assert.Empty(parsed.Warnings);
        Assert.Equal("office", parsed.Configuration!.Name);
        // Keys are compared by value: the parsed private key must equal the written one.
        Assert.Equal(written.Interface.PrivateKey, parsed.Configuration.Interface.PrivateKey);
        // Rewriting the parsed configuration must give back the same text character for character.
        // Every field must therefore survive the round trip, including DisplayName and
        // FallbackPort.
        Assert.Equal(text, ConfWriter.Write(parsed.Configuration));
    }

    [Fact]
    public void A_wg_quick_file_splits_dns_into_servers_and_search_domains()
    {
        // Several edge cases are packed into one file. It has a leading comment line, a lowercase
        // section and key, CRLF line ends and two Address lines, one with a trailing comment. Its
        // DNS line mixes IP addresses and a name, with and without a space after the commas.
        // Keepalive is set to "off".
        var text = $"# exported by the server\r\n[interface]\r\nprivatekey = {Key()}\r\nAddress = 10.8.0.2/32\r\n"
            + "Address = fd00::2/128 # second line\r\nDNS = 10.8.0.1, corp.example,2001:db8::53\r\n\r\n"
            + $"[Peer]\r\nPublicKey = {Key()}\r\nAllowedIPs = 10.8.0.0/24\r\nEndpoint = vpn.example.com:51820\r\n"
            + "PersistentKeepalive = off\r\n";

        using var parsed = ConfParser.Parse("import", text);

        Assert.True(parsed.Succeeded, string.Join(", ", Codes(parsed.Errors)));
        var iface = parsed.Configuration!.Interface;
        // The repeated Address lines add up in file order, and the trailing comment is dropped.
        Assert.Equal(["10.8.0.2/32", "fd00::2/128"], iface.Addresses);
        // IP addresses go to DnsServers and the name goes to DnsSearchDomains, each keeping its
        // order.
        Assert.Equal(["10.8.0.1", "2001:db8::53"], iface.DnsServers);
        Assert.Equal(["corp.example"], iface.DnsSearchDomains);
        Assert.Equal("vpn.example.com:51820", parsed.Configuration.Peers[0].Endpoint);
        // "off" reads as no keepalive (null), not as zero.
        Assert.Null(parsed.Configuration.Peers[0].PersistentKeepalive);
    }

    [Fact]
    public void Missing_and_bad_values_scripts_and_unknown_keys_are_errors_with_their_line()
    {
        var text = $"[Interface]\nAddress = 10.8.0.2/24, 0.0.0.0/0\nPostUp = iptables -A FORWARD -j ACCEPT\nTable = off\n"
            + $"MTU = 70000\n\n[Peer]\nPublicKey = {Key()[..40]}\nEndpoint = vpn.example.com\nAllowedIPs = 10.8.0.0/33\n"
            + $"Endpoint = 192.0.2.1:51820\n[Peer]\nEndpoint = 192.0.2.2:51820\n[Proxy]\nHost = x\n";

        using var parsed = ConfParser.Parse("import", text);

        Assert.False(parsed.Succeeded);
        // Despite the errors, the sections were readable, so a configuration is still returned.
        Assert.NotNull(parsed.Configuration);
        Assert.Equal(
            [
                "2:Tunnel_AddressNotDevice:Address", "3:Conf_ScriptRejected:PostUp", "4:Conf_KeyUnknown:Table",
                "5:Conf_ValueInvalid:MTU", "8:Conf_ValueInvalid:PublicKey", "9:Tunnel_EndpointInvalid:Endpoint",
                "10:Tunnel_AllowedIpInvalid:AllowedIPs", "11:Conf_KeyDuplicate:Endpoint", "14:Conf_SectionUnknown:Proxy",
                "1:Tunnel_PrivateKeyRequired:PrivateKey", "12:Tunnel_PeerPublicKeyRequired:PublicKey",
                "12:Tunnel_AllowedIpsRequired:AllowedIPs",
            ],
            Codes(parsed.Errors));
    }

    [Theory]
    [InlineData("", "0:Conf_Empty:")]
    [InlineData("PrivateKey = x\n[Peer]\n", "1:Conf_LineInvalid:,0:Conf_InterfaceMissing:")]
    [InlineData("[Interface\n", "1:Conf_LineInvalid:,0:Conf_InterfaceMissing:")]
    public void Unreadable_files_give_no_configuration(string text, string codes)
    {
        using var parsed = ConfParser.Parse("import", text);

        Assert.Null(parsed.Configuration);
        Assert.Equal(codes, string.Join(",", Codes(parsed.Errors)));
    }

    [Fact]
    public void A_bad_display_name_or_fallback_port_comment_is_set_aside_with_a_warning()
    {
        var text = $"# VpnConnect:DisplayName = a\u202Eb\n[Interface]\nPrivateKey = {Key()}\nAddress = 10.8.0.2/24\n"
            + "# VpnConnect:FallbackPort = 443\n";

        using var parsed = ConfParser.Parse("import", text);

        // Bad metadata gives warnings only, so the file still succeeds and the refused display
        // name stays null.
        Assert.True(parsed.Succeeded);
        Assert.Null(parsed.Configuration!.DisplayName);
        Assert.Equal(["1:Conf_ValueInvalid:DisplayName", "5:Conf_ValueInvalid:FallbackPort"], Codes(parsed.Warnings));
    }
}
