/*
 * Reads the header block of an HTTP/1.1 CONNECT request from a stream and returns its target as a
 * normalized "host:port" string, or throws InvalidDataException when the request breaks a rule.
 * ReadRequestHeadersAsync collects bytes up to the blank line and passes them to Parse. Parse
 * checks the request line and each header. Both the request target and any Host header go through
 * TryParseAuthority and TryNormalizeComponent, so they are compared in one canonical form.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

internal static class GatewayConnectRequest
{
    private const int MaximumRequestBytes = 4096;
    private const int MaximumHostLength = 253;
    /// <summary>
    /// One more than a host name so a 253-character name can carry a trailing dot; bracketed IPv6
    /// literals also fit.
    /// </summary>
    private const int MaximumComponentLength = MaximumHostLength + 1;
    private const int MaximumPortLength = 5;

    public static async Task<string> ReadRequestHeadersAsync(Stream stream, CancellationToken token)
    {
        var request = new byte[MaximumRequestBytes];
        for (var length = 1; length <= MaximumRequestBytes; length++)
        {
            // Reading a single byte at a time stops the stream right after the terminator, so
            // bytes the client sends after the headers stay unread for the tunnel.
            var read = await stream.ReadAsync(request.AsMemory(length - 1, 1), token);
            if (read == 0)
            {
                // A peer that closes before sending any byte yields null; a close partway through
                // a request throws instead.
                if (length == 1)
                    return null!;
                throw new InvalidDataException("Незавершённый запрос CONNECT.");
            }

            // The returned text excludes the terminator. If 4096 bytes arrive without "\r\n\r\n",
            // the loop ends and the method throws below.
            if (length >= 4 && request.AsSpan(length - 4, 4).SequenceEqual("\r\n\r\n"u8))
                return Parse(request.AsSpan(0, length - 4));
        }

        throw new InvalidDataException("Заголовки CONNECT превышают допустимый размер.");
    }

    public static bool TryParseAuthority(string value, out string normalized)
    {
        normalized = string.Empty;
        // Upper bound is 254 + 1 + 5 = 260 characters.
        if (string.IsNullOrEmpty(value) || value.Length > MaximumComponentLength + 1 + MaximumPortLength)
            return false;

        // The last colon is used so "[::1]:443" splits before the port; a separator at index 0
        // means an empty host.
        var separator = value.LastIndexOf(':');
        if (separator <= 0 || !TryNormalizeComponent(value[..separator], out var host))
            return false;

        var portText = value.AsSpan(separator + 1);
        if (portText.Length is < 1 or > MaximumPortLength)
            return false;

        foreach (var character in portText)
        {
            if (!char.IsAsciiDigit(character))
                return false;
        }

        // NumberStyles.None rejects signs and spaces, but leading zeros parse, so
        // "example.com:0443" becomes "example.com:443". Port 0 and 65536 fail.
        if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > ushort.MaxValue)
        {
            return false;
        }

        normalized = FormattableString.Invariant($"{host}:{port}");
        return true;
    }

    private static string Parse(ReadOnlySpan<byte> bytes)
    {
        if (!Ascii.IsValid(bytes)) throw new InvalidDataException("CONNECT-запрос должен содержать только ASCII.");
        // StringSplitOptions.None keeps empty lines, so a blank line inside the block later fails
        // the colon check.
        var lines = Encoding.ASCII.GetString(bytes).Split("\r\n", StringSplitOptions.None);
        // Exactly single spaces are required; a doubled space yields an empty part and a count
        // other than 3.
        var request = lines[0].Split(' ');
        if (request.Length != 3 || request[0] != "CONNECT" || request[2] != "HTTP/1.1"
            || !TryParseAuthority(request[1], out var normalized))
        {
            throw new InvalidDataException("Некорректный первый CONNECT-запрос.");
        }

        // Case-insensitive, so "Host" and "HOST" count as a duplicate header.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.AsSpan(1))
        {
            var separator = line.IndexOf(':');
            if (separator <= 0) throw new InvalidDataException("Некорректный CONNECT-заголовок.");
            var name = line[..separator];
            var value = line[(separator + 1)..].Trim(' ', '\t');
            // Names must be HTTP token characters. Values may hold tabs but no other control
            // character or DEL; bytes above 127 were already refused by the ASCII check.
            if (!name.All(character => char.IsAsciiLetterOrDigit(character)
                    || "!#$%&'*+-.^_`|~".Contains(character))
                || !names.Add(name)
                || value.Any(character => character is < ' ' and not '\t' || character == 127))
            {
                throw new InvalidDataException("Некорректные CONNECT-заголовки.");
            }
            if (name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("CONNECT-тоннелю запрещены этот метод и framing.");
            }
            if (name.Equals("Host", StringComparison.OrdinalIgnoreCase) && !MatchesAuthority(value, normalized))
                throw new InvalidDataException("Authority CONNECT и заголовок Host не совпадают.");
        }

        // A request with no header lines ends here too.
        if (!names.Contains("Host")) throw new InvalidDataException("CONNECT-запрос не содержит заголовок Host.");
        return normalized;
    }

    private static bool MatchesAuthority(string value, string authority)
    {
        // A Host with a port must equal the authority exactly. Otherwise only the host part is
        // compared: for authority "example.com:443", "EXAMPLE.com." matches and "example.com:80"
        // does not. "[::1]" fails the first branch because its last colon is inside the brackets,
        // then matches through the second.
        if (TryParseAuthority(value, out var normalized)) return normalized == authority;
        return TryNormalizeComponent(value, out var host)
               && authority.AsSpan(0, authority.LastIndexOf(':')).SequenceEqual(host.AsSpan());
    }

    private static bool TryNormalizeComponent(string value, out string normalized)
    {
        normalized = string.Empty;
        if (value.Length is < 1 or > MaximumComponentLength)
            return false;

        // Only hex digits, dots and colons are allowed inside brackets, so a "%" zone suffix is
        // refused. The address is rewritten in IPAddress text form, so "[0:0:0:0:0:0:0:1]" becomes
        // "[::1]".
        if (value[0] == '[')
        {
            if (value.Length < 3 || value[^1] != ']') return false;
            var address = value[1..^1];
            if (!address.All(character => char.IsAsciiHexDigit(character) || character is '.' or ':')
                || !IPAddress.TryParse(address, out var ip) || ip.AddressFamily != AddressFamily.InterNetworkV6) return false;
            normalized = $"[{ip}]";
            return true;
        }

        var hostText = value.EndsWith('.') ? value[..^1] : value;
        if (IPAddress.TryParse(hostText, out var literal))
        {
            // The round-trip check refuses shorthand such as "127.1", which parses as 127.0.0.1.
            // Unbracketed IPv6 is refused.
            if (literal.AddressFamily != AddressFamily.InterNetwork || literal.ToString() != hostText) return false;
            normalized = hostText;
            return true;
        }

        // Names made only of digits and dots are refused, so numeric forms such as "1.2.3.4.5"
        // that did not parse as IPv4 cannot pass as names. Each label must be 1 to 63 letters,
        // digits or inner hyphens.
        if (hostText.Length > MaximumHostLength
            || hostText.All(character => char.IsAsciiDigit(character) || character == '.')
            || hostText.Split('.').Any(label => label.Length is < 1 or > 63
                   || label[0] == '-' || label[^1] == '-'
                   || !label.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')))
        {
            return false;
        }

        // Lower-casing lets MatchesAuthority compare names ordinally.
        normalized = hostText.ToLowerInvariant();
        return true;
    }
}
