/*
 * Loads gateway exchange settings from an absolute file path of at most 8192 bytes and
 * deserializes them with CompactJose. It then checks that exactly one listener mode holds: Unix
 * socket, loopback test HTTP, WAN only, or tunnel HTTP. Numeric limits are range-checked, and the
 * optional pull and WAN sections are validated before the record is returned.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using App.Strings;
using BriviRa.Exchange;

namespace Gateway;

internal sealed record GatewayExchangeSettings(string? SocketPath, int? TestHttpPort, string AllowedPeerIp, string DatabaseFile, string SqliteLibrary, string TrustFile, int MaximumEnvelopeBytes, int MaximumBodyBytes, int MaximumLifetimeSeconds, int AllowedClockSkewSeconds, int UpstreamTimeoutSeconds, HttpRouteDefinition[] HttpRoutes, TcpRouteDefinition[] TcpRoutes, int MaximumConcurrentTunnels, int MaximumTunnelHandshakeBytes, GatewayPullSettings Pull = null, WanSettings Wan = null, int? TunnelHttpPort = null)
{
    /// <summary>
    /// Every rejection throws, so a returned instance has passed all the checks below.
    /// </summary>
    public static GatewayExchangeSettings Load(string path)
    {
        if (!Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException(StringTable.Text152());
        }

        // Directories, devices and reparse points (such as symlinks) are rejected before the file
        // is opened.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException(StringTable.Text153());
        }

        using FileStream stream = File.OpenRead(path);
        // Reading one byte past the 8192 limit is how an oversized file is detected: a 9000-byte
        // file fills all 8193 bytes, so its length exceeds 8192 and it is rejected.
        Span<byte> buffer = stackalloc byte[8193];
        int length = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        if (length > 8192 || length == 0)
        {
            throw new InvalidDataException(StringTable.Text154());
        }

        GatewayExchangeSettings settings = CompactJose.Deserialize<GatewayExchangeSettings>(buffer[..length]);
        // The four modes are mutually exclusive. Only tunnel mode sets TunnelHttpPort, and only
        // Unix mode sets SocketPath. Loopback and WAN-only both leave SocketPath null, but only
        // loopback sets TestHttpPort. Loopback also requires an IPv4 peer and a port of 1024 or
        // higher.
        bool unixSocket = !settings.TunnelHttpPort.HasValue && settings.SocketPath != null && Path.IsPathFullyQualified(settings.SocketPath) && !settings.TestHttpPort.HasValue && settings.AllowedPeerIp == null;
        bool loopbackHttp = !settings.TunnelHttpPort.HasValue && settings.SocketPath == null && settings.TestHttpPort.HasValue && settings.TestHttpPort >= 1024 && settings.TestHttpPort <= 65535 && IPAddress.TryParse(settings.AllowedPeerIp, out IPAddress peerIp) && peerIp.AddressFamily == AddressFamily.InterNetwork;
        bool wanOnly = !settings.TunnelHttpPort.HasValue && settings.Wan != null && settings.SocketPath == null && !settings.TestHttpPort.HasValue && settings.AllowedPeerIp == null;
        bool tunnelHttp = settings != null && settings.TunnelHttpPort.HasValue && settings.TunnelHttpPort >= 1 && settings.TunnelHttpPort <= 65535 && settings.SocketPath == null && !settings.TestHttpPort.HasValue && settings.AllowedPeerIp == null && settings.Wan == null;
        // MaximumBodyBytes may not exceed MaximumEnvelopeBytes, and at least one HTTP or TCP route
        // must exist across the two arrays.
        if ((!unixSocket && !loopbackHttp && !wanOnly && !tunnelHttp) || !Path.IsPathFullyQualified(settings.DatabaseFile) || !Path.IsPathFullyQualified(settings.SqliteLibrary) || !Path.IsPathFullyQualified(settings.TrustFile) || settings.MaximumEnvelopeBytes < 2048 || settings.MaximumEnvelopeBytes > 67108864 || settings.MaximumBodyBytes < 1 || settings.MaximumBodyBytes > settings.MaximumEnvelopeBytes || settings.MaximumLifetimeSeconds < 1 || settings.MaximumLifetimeSeconds > 3600 || settings.AllowedClockSkewSeconds < 0 || settings.AllowedClockSkewSeconds > 300 || settings.UpstreamTimeoutSeconds < 1 || settings.UpstreamTimeoutSeconds > 3600 || settings.HttpRoutes == null || settings.TcpRoutes == null || settings.HttpRoutes.Length + settings.TcpRoutes.Length == 0 || settings.MaximumConcurrentTunnels < 1 || settings.MaximumConcurrentTunnels > 1024 || settings.MaximumTunnelHandshakeBytes < 2048 || settings.MaximumTunnelHandshakeBytes > 65536)
        {
            throw new InvalidDataException(StringTable.Text155());
        }

        GatewayPullSettings pull = settings.Pull;
        // Pull requires envelopes of at least 2 MiB (2097152 bytes). Unset optional pull values
        // are not checked here.
        if (pull != null && (settings.MaximumEnvelopeBytes < 2097152 || (pull.MaximumSpoolBytes.HasValue && pull.MaximumSpoolBytes.Value <= 0) || (pull.MaximumConcurrentTransfers.HasValue && (pull.MaximumConcurrentTransfers.Value < 1 || pull.MaximumConcurrentTransfers.Value > 1024)) || (pull.MaximumQueuedTransfers.HasValue && (pull.MaximumQueuedTransfers.Value < 0 || pull.MaximumQueuedTransfers.Value > 4)) || (pull.IdleSeconds.HasValue && (pull.IdleSeconds.Value < 30 || pull.IdleSeconds.Value > 3600)) || pull.DefaultBodyLimits?.IsValid == false))
        {
            throw new InvalidDataException(StringTable.Text155());
        }

        if (settings.Wan != null)
        {
            // WAN may accompany a Unix socket but never loopback HTTP; the other two modes already
            // exclude it.
            if (loopbackHttp)
            {
                throw new InvalidDataException(StringTable.Text156());
            }

            settings.Wan.ValidateSocketPaths(settings.SocketPath);
            // The endpoint result is unused here, so this call matters only for its effects or any
            // exception it throws.
            settings.Wan.ToEndPoint();
        }

        return settings;
    }
}
