/*
 * Turns the WAN access settings into checked values: an optional UDP endpoint bound to one unicast
 * address, a validated socket path, and the set of key ids allowed to sign. Bad settings throw
 * InvalidDataException and are never replaced by defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using BriviRa;
using BriviRa.Exchange;

namespace Gateway;

internal sealed record WanSettings(
    string SocketPath,
    string[] SigningFingerprints)
{
    public string? UdpListenAddress { get; init; }

    public int? UdpListenPort { get; init; }

    /// <summary>
    /// Returns null, meaning no UDP listener, only when both values are unset. Setting just one of
    /// them throws, because a null address fails to parse and a null port fails the pattern.
    /// </summary>
    public IPEndPoint? ToEndPoint()
    {
        if (UdpListenAddress is null && UdpListenPort is null)
        {
            return null;
        }

        if (UdpListenPort is not { } port
            || port is < 1 or > 65_535
            || !IPAddress.TryParse(UdpListenAddress, out var address)
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.Broadcast)
            || address.IsIPv4MappedToIPv6
            || address.IsIPv6Multicast
            || address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && address.GetAddressBytes()[0] is >= 224 and <= 239)
        {
            throw new InvalidDataException(
                "UDP-трафик Gateway должен ограничиваться конкретной портом и адресом интерфейса.");
        }
        return new IPEndPoint(address, port);
    }

    public void ValidateSocketPaths(params string[] otherSockets)
    {
        if (string.IsNullOrWhiteSpace(SocketPath)
            || !Path.IsPathFullyQualified(SocketPath)
            || Path.EndsInDirectorySeparator(SocketPath))
        {
            throw new InvalidDataException("Socket WAN-доступа Gateway должен быть абсолютным путём.");
        }

        string directory = Path.GetDirectoryName(Path.GetFullPath(SocketPath))
            ?? throw new InvalidDataException("У Socket WAN-доступа Gateway нет родительского каталога.");

        // Null entries are skipped; any other socket for which
        // LocalRelaySettings.IsNestedDirectory holds against this parent directory is refused.
        if (otherSockets.Any(socket => socket is not null && LocalRelaySettings.IsNestedDirectory(directory, socket)))
        {
            throw new InvalidDataException("Socket WAN-доступа Gateway должен иметь отдельный родительский каталог.");
        }
    }

    public IReadOnlySet<string> GetSigningKeyIds()
    {
        if (SigningFingerprints is null || SigningFingerprints.Length == 0)
        {
            throw new InvalidDataException("Gateway для WAN-доступа требует минимум один SHA-256-отпечаток Identity-ключа.");
        }

        var keyIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (string fingerprint in SigningFingerprints)
        {
            // Each entry must be 71 characters: the prefix, matched without regard to case,
            // followed by hex that is decoded and re-encoded as the base64url key id that Find
            // receives. A repeated digest fails because Add returns false, even when it differs
            // only in letter case.
            if (fingerprint is not { Length: 71 }
                || !fingerprint.StartsWith(ReticulumPeerIdentity.KeyIdPrefix, StringComparison.OrdinalIgnoreCase)
                || !keyIds.Add(CompactJose.EncodeBase64Url(Convert.FromHexString(
                    fingerprint.AsSpan(ReticulumPeerIdentity.KeyIdPrefix.Length)))))
            {
                throw new InvalidDataException(
                    "Каждый SHA-256-отпечаток должен быть записан как sha256:x с 64 hex-символами.");
            }
        }
        return keyIds;
    }
}
