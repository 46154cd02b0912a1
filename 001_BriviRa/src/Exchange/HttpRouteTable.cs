/*
 * Maps exact incoming HTTP origins to pinned upstream base URLs and checks raw request targets
 * before building a destination URI. It also defines a manifest record that splits a pull body
 * into 262144-byte parts, and the exception types for pull limits. The route table is filled once
 * in its constructor, which validates each definition and rejects duplicates; TryResolve
 * afterwards only reads the dictionary. A resolved URI is the pinned base joined to the raw
 * target, so the target must pass the origin-form checks and come back from Uri parsing unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriviRa.Exchange;

/// <summary>
/// Resolves only exact, caller-supplied HTTP origins to configured Astra upstreams.
/// Request URLs are always built against the route's configured upstream host and port.
/// </summary>
public sealed class HttpRouteTable
{
    private const string OriginPrefix = "http://";
    /// <summary>
    /// Keyed by the exact origin string with ordinal comparison, so an origin differing only in
    /// case or by a trailing slash never matches.
    /// </summary>
    private readonly Dictionary<string, (string UpstreamBaseCanonical, string UpstreamAuthority,
        string? AllowedPath, PullBodyLimits? PullLimits)> _routes = new(StringComparer.Ordinal);

    public HttpRouteTable(IEnumerable<HttpRouteDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        foreach (HttpRouteDefinition definition in definitions)
        {
            if (definition is null || !IsValidOrigin(definition.Origin))
                throw new ArgumentException("An HTTP route has an invalid origin.", nameof(definitions));
            string? normalizedHost = NormalizeHost(definition.UpstreamHost);
            if (normalizedHost is null ||
                definition.UpstreamPort is < 1 or > 65535)
                throw new ArgumentException("An HTTP route has an invalid upstream.", nameof(definitions));
            if (definition.PullBodyLimits is { IsValid: false })
                throw new ArgumentException("An HTTP route has invalid pull body limits.", nameof(definitions));
            string? upstreamAuthority = definition.UpstreamAuthority;
            if (upstreamAuthority is not null && !IsValidOrigin(OriginPrefix + upstreamAuthority))
                throw new ArgumentException("An HTTP route has an invalid upstream authority.", nameof(definitions));
            string? allowedPath = definition.AllowedPath;
            // The allowed path must itself be an origin-form target with no query, because
            // TryResolve compares it only with the path part of the request target.
            if (allowedPath is not null && (!IsOriginFormTarget(allowedPath) || allowedPath.Contains('?')))
                throw new ArgumentException("An HTTP route has an invalid allowed path.", nameof(definitions));

            // Pin destinations to the configured host and port so no other host or port can be dialled.
            string upstreamBaseCanonical =
                OriginPrefix + normalizedHost + ":" + definition.UpstreamPort.ToString(CultureInfo.InvariantCulture);
            string upstreamAuthorityForHost = definition.UpstreamAuthority ?? new Uri(definition.Origin).Authority;
            // TryAdd returns false when the origin is already present, which is reported as a
            // duplicate.
            if (!_routes.TryAdd(definition.Origin,
                    (upstreamBaseCanonical, upstreamAuthorityForHost, definition.AllowedPath,
                        definition.PullBodyLimits)))
                throw new ArgumentException("An HTTP route origin is duplicated.", nameof(definitions));
        }
    }
    public bool ContainsOrigin(string? origin) => origin is not null && _routes.ContainsKey(origin);

    public bool TryResolve(
        string? origin,
        string? rawTarget,
        [NotNullWhen(true)] out AstraDestination? destination)
    {
        destination = null;
        if (origin is null ||
            !_routes.TryGetValue(origin, out (string Base, string UpstreamAuthority,
                string? AllowedPath, PullBodyLimits? PullLimits) route) ||
            !IsOriginFormTarget(rawTarget))
            return false;

        if (route.AllowedPath is not null)
        {
            // For example, AllowedPath "/pull" accepts "/pull?x=1" but rejects "/pull/" and
            // "/PULL".
            int query = rawTarget.IndexOf('?');
            ReadOnlySpan<char> path = rawTarget.AsSpan(0, query < 0 ? rawTarget.Length : query);
            if (!path.SequenceEqual(route.AllowedPath.AsSpan())) return false;
        }

        // Canonicalization is turned off so dot segments and escapes stay as sent, and the
        // PathAndQuery comparison then rejects any target the parser would still alter.
        var options = new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true };
        if (!Uri.TryCreate(route.Base + rawTarget, in options, out Uri? uri) ||
            !string.Equals(uri.PathAndQuery, rawTarget, StringComparison.Ordinal))
            return false;

        destination = new AstraDestination(uri, route.UpstreamAuthority, route.PullLimits);
        return true;
    }

    /// <summary>
    /// Requires printable ASCII, an http or https scheme, no user info, and the text to equal its
    /// own scheme-plus-authority form, so a trailing slash or an explicit default port such as
    /// ":80" fails.
    /// </summary>
    private static bool IsValidOrigin([NotNullWhen(true)] string? value) =>
        value is not null &&
        value.All(static character => character is >= '!' and <= '~') &&
        Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme is "http" or "https" &&
        uri.HostNameType is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6 &&
        uri.Port > 0 &&
        uri.Port <= 65535 &&
        uri.UserInfo.Length == 0 &&
        string.Equals(value, uri.GetLeftPart(UriPartial.Authority), StringComparison.Ordinal);

    private static string? NormalizeHost(string? value)
    {
        if (string.IsNullOrEmpty(value) ||
            value.Any(static character => character is < '!' or > '~' or '#' or '%' or '*' or '/' or '?' or '@' or '\\'))
            return null;
        if (value.Contains(':'))
        {
            string address = value.StartsWith('[') && value.EndsWith(']') ? value[1..^1] : value;
            if (address.Contains('[') || address.Contains(']') ||
                !IPAddress.TryParse(address, out IPAddress? ipv6) ||
                ipv6.AddressFamily != AddressFamily.InterNetworkV6)
                return null;
            // Brackets are needed in the base URL because a bare colon would be read as the port
            // separator.
            return "[" + ipv6 + "]";
        }
        if (IPAddress.TryParse(value, out IPAddress? ipv4))
            return ipv4.ToString() == value ? value : null;
        if (Uri.CheckHostName(value) != UriHostNameType.Dns)
            return null;
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Leading "//", "/\" or "/%2f" are refused because, appended to the base, they could be read
    /// as naming a different host.
    /// </summary>
    private static bool IsOriginFormTarget([NotNullWhen(true)] string? rawTarget) =>
        !string.IsNullOrEmpty(rawTarget) &&
        rawTarget[0] == '/' &&
        !rawTarget.StartsWith("//", StringComparison.Ordinal) &&
        !rawTarget.StartsWith(@"/\", StringComparison.OrdinalIgnoreCase) &&
        !rawTarget.StartsWith("/%2f", StringComparison.OrdinalIgnoreCase) &&
        ContainsOnlyEncodedOctets(rawTarget);

    private static bool ContainsOnlyEncodedOctets(string rawTarget)
    {
        for (int index = 0; index < rawTarget.Length; index++)
        {
            char character = rawTarget[index];
            if (character is < '!' or > '~' or '#' or '\\')
                return false;
            if (character == '%')
            {
                // A '%' must be followed by two hex digits; the length test catches a truncated
                // escape such as "%4" at the end.
                if (index + 2 >= rawTarget.Length ||
                    !char.IsAsciiHexDigit(rawTarget[index + 1]) ||
                    !char.IsAsciiHexDigit(rawTarget[index + 2]))
                    return false;
                // Skips the two hex digits already checked.
                index += 2;
            }
        }

        return true;
    }
}

/// <summary>
/// The id must be 32 and the digest 64 lowercase hex characters, so uppercase hex is rejected; a
/// negative length throws PullLimitException rather than InvalidDataException.
/// </summary>
public sealed record PullManifest
{
    public PullManifest(string id, long length, string sha256)
    {
        if (length < 0) throw new PullLimitException("Pull content length cannot be negative.");
        if (!IsHex(id, 32) || !IsHex(sha256, 64))
            throw new InvalidDataException("Pull manifest identifier or digest is malformed.");
        Id = id;
        Length = length;
        Sha256 = sha256;
    }

    public string Id { get; }

    public long Length { get; }

    public string Sha256 { get; }

    /// <summary>
    /// Ceiling of Length over the part size: 600000 bytes gives 2 full parts plus 1, so 3; zero
    /// length gives 0 parts.
    /// </summary>
    [JsonIgnore]
    public long PartCount => Length / 262144L +
        (Length % 262144L == 0 ? 0 : 1);

    /// <summary>
    /// Only the last part can be short: for 600000 bytes, index 2 gets 600000 - 524288 = 75712.
    /// </summary>
    public int GetPartLength(long index)
    {
        if (index < 0 || index >= PartCount)
            throw new ArgumentOutOfRangeException(nameof(index));
        return (int)Math.Min(
            262144L,
            Length - index * 262144L);
    }

    private static bool IsHex(string? value, int length) =>
        value?.Length == length && value.All(static character => character is >= 'a' and <= 'f' or >= '0' and <= '9');
}

/// <summary>
/// Derives from IOException, so handlers that catch I/O errors also receive limit failures.
/// </summary>
public class PullLimitException(string message, Exception? innerException = null)
    : IOException(message, innerException);

public sealed class PullQuotaException : PullLimitException
{
    /// <summary>
    /// Supplies a fixed message; the internal constructor lets code in the same assembly pass
    /// others.
    /// </summary>
    public PullQuotaException(Exception? innerException = null)
        : this("Pull storage quota is unavailable.", innerException)
    {
    }

    internal PullQuotaException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
