/*
 * Checks the pure rules behind a VPN profile's import, check and save. TunnelName decides which
 * names Windows can take. TunnelIdGenerator turns a display name into a free, valid tunnel id.
 * WireGuardForm converts console fields to .conf text and back. WireGuardPolicy applies the
 * product policy to a parsed configuration.
 */
using System.Security.Cryptography;
using GalbeRa.Backup.Modules.Vpn.Contracts;
using GalbeRa.Backup.Modules.Vpn.WireGuard;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Configuration;

namespace GalbeRa.Backup.Tests.Vpn;

// The rules a VPN profile's import, check and save rest on: tunnel names, the console's form and the product policy on a configuration.
public sealed class VpnRulesTests
{
    static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(TunnelKey.Length));

    [Fact]
    public void Tunnel_names_are_windows_safe_and_a_generated_one_steps_around_reserved_device_names()
    {
        // Letters, digits and "_.=+," are allowed. "console" passes because a reserved name is
        // refused only as the whole name or before a dot.
        Assert.True(TunnelName.IsValid("Office_Lyon.2=+,"));
        Assert.True(TunnelName.IsValid("console"));
        // Refused, in order: empty, 33 characters, reserved names in any case, reserved names with
        // an extension, a leading '-', a trailing '.', a space, non-ASCII letters and '$'.
        Assert.All(["", new string('a', 33), "CON", "com1.backup", "Nul", "-office", "office.", "bureau lyon", "été", "a$b"],
            name => Assert.False(TunnelName.IsValid(name), name));
        Assert.True(TunnelName.IsValid(new string('a', 32)));

        // A reserved name gets "-2" after it, or before its extension ("nul-2.backup"). Spaces
        // become '-', and a taken id also gets "-2".
        Assert.Equal("CON-2", TunnelIdGenerator.Generate("CON", _ => false));
        Assert.Equal("nul-2.backup", TunnelIdGenerator.Generate("nul.backup", _ => false));
        Assert.Equal("Bureau-de-Lyon-2", TunnelIdGenerator.Generate("Bureau de Lyon", name => name == "Bureau-de-Lyon"));
    }

    [Fact]
    public void The_form_refuses_a_value_that_would_add_a_line_and_fills_blank_secrets_from_the_stored_text()
    {
        // The allowed networks carry a newline and a second key line, so the form would add a line
        // to the file. The private key is blank, and there is no stored text to fill it from.
        var fields = new WireGuardFields("10.8.0.2/32", "", "", "vpn.example.com:51820", Key(), "", null, "10.8.0.0/24\nPostUp = rm -rf /");
        var (text, problems) = WireGuardForm.ToConf(fields, null);
        Assert.Null(text);
        // Both problems are reported and no text is produced: AllowedIPs first, then the missing
        // private key.
        Assert.Equal(["AllowedIPs:Conf_ValueInvalid", "PrivateKey:Tunnel_PrivateKeyRequired"], problems.Select(p => $"{p.Key}:{p.Code}"));

        string privateKey = Key(), presharedKey = Key();
        // Stored text supplies the blank private and preshared keys. Its other values, such as the
        // peer key and networks, are replaced by the fields.
        var stored = $"[Interface]\nPrivateKey = {privateKey}\nAddress = 10.0.0.1/32\n[Peer]\nPublicKey = {Key()}\nPresharedKey = {presharedKey}\nAllowedIPs = 10.0.0.0/8\n";
        (text, problems) = WireGuardForm.ToConf(fields with { AllowedIps = "10.8.0.0/24" }, stored);
        using var parsed = ConfParser.Parse("office", text);
        Assert.True(parsed.Succeeded);
        Assert.Equal((privateKey, presharedKey), (parsed.Configuration!.Interface.PrivateKey!.ToBase64String(), parsed.Configuration.Peers[0].PresharedKey!.ToBase64String()));
        // Reading the text back gives the fields with the two keys filled in, and no issue.
        Assert.Equal((fields with { AllowedIps = "10.8.0.0/24", PrivateKey = privateKey, PresharedKey = presharedKey }, (VpnIssue?)null),
            WireGuardForm.FromConf(parsed.Configuration));
    }

    [Fact]
    public void The_policy_wants_a_dialled_peer_and_no_default_route_and_notes_the_dns_it_leaves_out()
    {
        // The interface sets only a DNS search domain. Errors are listed before warnings.
        static string[] Check(string peers)
        {
            using var parsed = ConfParser.Parse("office", $"[Interface]\nPrivateKey = {Key()}\nAddress = 10.8.0.2/32\nDNS = corp.example\n" + peers);
            var result = WireGuardPolicy.Check(parsed.Configuration!);
            return [.. result.Errors.Select(e => "error " + e.Code), .. result.Warnings.Select(w => "warning " + w.Code)];
        }

        // Without a peer the policy asks for one. The DNS warning appears in both cases.
        Assert.Equal(["error Tunnel_PeerRequired", "warning Tunnel_DnsIgnored"], Check(""));
        Assert.Equal(["error Tunnel_EndpointRequired", "error Tunnel_DefaultRouteRefused", "warning Tunnel_DnsIgnored"],
            Check($"[Peer]\nPublicKey = {Key()}\nAllowedIPs = 10.8.0.0/24, ::/0\n"));
    }
}
