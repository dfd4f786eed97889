using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard;

/// <summary>
/// Syntax checks for the addresses and endpoints a WireGuard configuration
/// contains.
/// </summary>
/// <remarks>
/// These checks are deliberately <b>separate</b> from what actually loads a
/// configuration. The <c>wg</c> command and the WireGuard service accept more
/// than <c>System.Net</c> recognises, and the formats disagree about
/// addresses too. Reusing the permissive network parser here would accept
/// addresses the real loader then rejects. A value is allowed here only when
/// <b>both</b> views agree it is well-formed.
/// </remarks>
public static partial class NetworkSyntax
{
    /// <summary>The highest valid UDP port.</summary>
    public const int MaxPort = 65535;

    /// <summary>The maximum length of a DNS host name.</summary>
    private const int MaxHostNameLength = 253;

    /// <summary>Parses an <c>address[/prefix]</c> value.</summary>
    public static bool TryParseAddressWithPrefix(string? value, out IPAddress? address, out int prefixLength)
    {
        address = null;
        prefixLength = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        var separator = text.IndexOf('/', StringComparison.Ordinal);
        // Only the text before the first '/' is the address. A second '/' lands in the prefix and
        // fails the digit check.
        if (!TryParseIpAddress(separator < 0 ? text : text[..separator], out var parsedAddress))
        {
            return false;
        }

        // With no prefix the length is the full width, 32 for IPv4 and 128 for IPv6.
        var maxPrefix = parsedAddress.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var parsedPrefix = maxPrefix;
        if (separator >= 0)
        {
            var rawPrefix = text[(separator + 1)..];
            // Only base-10 is accepted — "0x10", "+24" and otherwise-valid
            // numbers in another base must not become a valid length.
            if (rawPrefix.Length is 0 or > 3
                || !rawPrefix.All(char.IsAsciiDigit)
                || !int.TryParse(rawPrefix, NumberStyles.None, CultureInfo.InvariantCulture, out parsedPrefix)
                || parsedPrefix > maxPrefix)
            {
                return false;
            }
        }

        address = parsedAddress;
        prefixLength = parsedPrefix;
        return true;
    }

    /// <summary>True for an IPv4 or IPv6 address with an optional prefix.</summary>
    public static bool IsAddressWithPrefix(string? value) => TryParseAddressWithPrefix(value, out _, out _);

    /// <summary>True for a literal IPv4 or IPv6 address without a prefix.</summary>
    public static bool IsIpAddress(string? value) => TryParseIpAddress(value, out _);

    /// <summary>True for a DNS host name: ASCII letter, digit and hyphen labels, with a letter somewhere.</summary>
    public static bool IsHostName(string? value)
        => !string.IsNullOrEmpty(value)
            && value.Length <= MaxHostNameLength
            // The lookahead requires a letter, so an all-digit name is never a
            // host name; a label may still be all digits.
            && HostNameFormat().IsMatch(value);

    /// <summary>True for a <c>host:port</c> or <c>[address]:port</c> endpoint.</summary>
    public static bool IsEndpoint(string? value) => TryParseEndpoint(value, out _, out _);

    /// <summary>Parses a <c>host:port</c> or <c>[address]:port</c> endpoint.</summary>
    public static bool TryParseEndpoint(string? value, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        // The last colon is used because a bracketed IPv6 host contains colons of its own. A
        // separator at index 0 means an empty host, as in ":51820".
        var separator = text.LastIndexOf(':');
        if (separator <= 0 || !IsPort(text[(separator + 1)..], out port))
        {
            return false;
        }

        var rawHost = text[..separator];
        if (rawHost.StartsWith('[') && rawHost.EndsWith(']'))
        {
            // Bracketed form is for IPv6 addresses only.
            var inner = rawHost[1..^1];
            if (!TryParseIpAddress(inner, out var address) || address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }

            // The host is stored without its brackets.
            host = inner;
            return true;
        }

        // An unbracketed host is an IPv4 literal or a host name — never an
        // unbracketed IPv6 literal, which has no port-disambiguating form.
        if (rawHost.Contains(':', StringComparison.Ordinal))
        {
            return false;
        }

        if (!IsIpAddress(rawHost) && !IsHostName(rawHost))
        {
            return false;
        }

        host = rawHost;
        return true;
    }

    /// <summary>
    /// Reduces an endpoint to the canonical form a result reports and persists
    /// — an IPv6 literal in brackets, a host name or IPv4 literal without.
    /// </summary>
    public static bool TryFormatEndpoint(string? value, out string canonical)
    {
        canonical = string.Empty;
        if (!TryParseEndpoint(value, out var host, out var port))
        {
            return false;
        }

        var portText = port.ToString(CultureInfo.InvariantCulture);
        if (TryParseIpAddress(host, out var address))
        {
            // IPv6 is reformatted by IPAddress, so "[0:0::1]:51820" becomes "[::1]:51820". Host
            // names stay as written.
            canonical = address.AddressFamily == AddressFamily.InterNetworkV6
                ? $"[{address}]:{portText}"
                : $"{address}:{portText}";
            return true;
        }

        canonical = host + ":" + portText;
        return true;
    }

    /// <summary>
    /// Reduces an interface address to the single canonical form a result
    /// reports and persists — parsed-and-reformatted, so a value already
    /// normalised is returned unchanged.
    /// </summary>
    public static bool TryFormatAddressWithPrefix(string? value, out string canonical)
    {
        canonical = string.Empty;
        if (!TryParseAddressWithPrefix(value, out var address, out var prefix))
        {
            return false;
        }

        canonical = value!.Contains('/', StringComparison.Ordinal)
            ? $"{address}/{prefix.ToString(CultureInfo.InvariantCulture)}"
            : address!.ToString();
        return true;
    }

    /// <summary>
    /// Reduces a DNS server address the same way the addresses are reduced
    /// before they are written.
    /// </summary>
    public static bool TryFormatIpAddress(string? value, out string canonical)
    {
        canonical = string.Empty;
        // This trims before parsing, which TryParseIpAddress itself does not do.
        if (!TryParseIpAddress(value?.Trim(), out var address))
        {
            return false;
        }

        canonical = address.ToString();
        return true;
    }

    /// <summary>True for a port in 1–65535.</summary>
    public static bool IsPort(int port) => port is >= 1 and <= MaxPort;

    private static bool IsPort(string text, out int port)
    {
        port = 0;
        // One to five plain digits. "0" and "65536" then fail the range check, and "+80" fails the
        // digit check.
        return text.Length is >= 1 and <= 5
            && text.All(char.IsAsciiDigit)
            && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port)
            && IsPort(port);
    }

    private static bool TryParseIpAddress(string? value, [NotNullWhen(true)] out IPAddress? address)
    {
        address = null;
        // No trimming happens here, so surrounding whitespace makes the parse fail.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // IPv6 goes through the framework parser: its zero-run, mapped and
        // prefix rules are too fiddly to re-derive. A scope id ("%0" or
        // "%eth0") is an interface selector and has no meaning in an address
        // list.
        if (value.Contains(':', StringComparison.Ordinal))
        {
            // A zone such as "fe80::1%eth0" is rejected before the framework parser could accept
            // it.
            return !value.Contains('%', StringComparison.Ordinal)
                && IPAddress.TryParse(value, out address)
                && address.AddressFamily == AddressFamily.InterNetworkV6;
        }

        // IPv4 without a leading zero and in the dotted-quad form. Checked
        // against a pattern before the framework parses it, because the
        // framework would accept short forms and leading zeros.
        return Ipv4Format().IsMatch(value)
            && IPAddress.TryParse(value, out address)
            && address.AddressFamily == AddressFamily.InterNetwork;
    }

    /// <summary>The IPv4 address format — dotted quad, no leading zeros.</summary>
    [GeneratedRegex(@"^(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])(\.(25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])){3}\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Ipv4Format();

    /// <summary>The host name format. Any label may be all digits as long as the name contains a letter somewhere.</summary>
    [GeneratedRegex(@"^(?=.*[A-Za-z])([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex HostNameFormat();
}
