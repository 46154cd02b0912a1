/*
 * Loads the gateway's exchange configuration from one small file and checks it before anything
 * uses it. Exactly one listening mode must be set: a Unix socket path, a test HTTP port with an
 * IPv4 peer address, or only the Wan section. A Unix socket may also be combined with Wan. Limits
 * are range-checked, and Pull and Wan are validated last. Any failure throws.
 */
using BriviRa.Exchange;
using System.Net;
using System.Net.Sockets;
using Gateway;

internal sealed record GatewayExchangeSettings(string? SocketPath, int? TestHttpPort, string? AllowedPeerIp,
    string DatabaseFile, string SqliteLibrary, string TrustFile, int MaximumEnvelopeBytes, int MaximumBodyBytes,
    int MaximumLifetimeSeconds, int AllowedClockSkewSeconds, int UpstreamTimeoutSeconds, HttpRouteDefinition[] HttpRoutes,
    TcpRouteDefinition[] TcpRoutes, int MaximumConcurrentTunnels, int MaximumTunnelHandshakeBytes,
    GatewayPullSettings? Pull = null, WanSettings? Wan = null)
{
    public static GatewayExchangeSettings Load(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("BRIVIRA_EXCHANGE_CONFIG должен быть абсолютным путём.");
        // Directories, devices and reparse points such as symbolic links are refused, and a
        // missing file makes File.GetAttributes throw.
        if (File.GetAttributes(path) is FileAttributes forbidden
            && (forbidden & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException("Для настроек обмена нужен обычный файл.");
        }

        using FileStream stream = File.OpenRead(path);
        // The buffer is one byte over the 8192-byte limit. A 10000-byte file fills all 8193 bytes
        // and fails the check, while an 8192-byte file reads fully and passes.
        Span<byte> bytes = stackalloc byte[8193];
        int length = stream.ReadAtLeast(bytes, bytes.Length, false);
        if (length > 8192 || length == 0)
            throw new InvalidDataException("Недопустимый размер файла настроек обмена.");
        GatewayExchangeSettings settings = CompactJose.Deserialize<GatewayExchangeSettings>(bytes[..length]);
        bool unixSocket = settings.SocketPath is { } socketPath && Path.IsPathFullyQualified(socketPath)
            && settings.TestHttpPort is null && settings.AllowedPeerIp is null;
        // Test HTTP mode needs no socket path, a port from 1024 to 65535 and a peer address that
        // parses as IPv4, so port 80 or an IPv6 address fails.
        bool loopbackHttp = settings.SocketPath is null
            && settings.TestHttpPort is int testHttpPort && testHttpPort is >= 1024 and <= 65535
            && IPAddress.TryParse(settings.AllowedPeerIp, out IPAddress? peerIp)
            && peerIp.AddressFamily == AddressFamily.InterNetwork;
        bool wanOnly = settings.Wan is not null && settings.SocketPath is null
            && settings.TestHttpPort is null && settings.AllowedPeerIp is null;
        if ((!unixSocket && !loopbackHttp && !wanOnly)
            || !Path.IsPathFullyQualified(settings.DatabaseFile) || !Path.IsPathFullyQualified(settings.SqliteLibrary)
            || !Path.IsPathFullyQualified(settings.TrustFile))
        {
            throw new InvalidDataException("Проверьте пути и пределы обмена BriviRa.");
        }
        if (settings.MaximumEnvelopeBytes is < 2048 or > 67108864) throw new InvalidDataException("Недопустимый размер вложения.");
        // The body limit must fit inside the envelope limit: a body limit of 4096 with an envelope
        // limit of 2048 is refused.
        if (settings.MaximumBodyBytes is < 1 || settings.MaximumBodyBytes > settings.MaximumEnvelopeBytes) throw new InvalidDataException("Недопустимое тело HTTP-сообщения.");
        if (settings.MaximumLifetimeSeconds is <= 0 or > 3600) throw new InvalidDataException("Недопустимое время жизни вложения.");
        if (settings.AllowedClockSkewSeconds is < 0 or > 300) throw new InvalidDataException("Недопустимое расхождение часов.");
        if (settings.UpstreamTimeoutSeconds is <= 0 or > 3600) throw new InvalidDataException("Недопустимый тайм-аут адресата.");
        // Either route array may be empty, as long as there is at least one route in total.
        if (settings.HttpRoutes is null || settings.TcpRoutes is null || settings.HttpRoutes.Length + settings.TcpRoutes.Length == 0)
            throw new InvalidDataException("Для HTTP-прокси нужен хотя бы один маршрут.");
        if (settings.MaximumConcurrentTunnels is < 1 or > 1024) throw new InvalidDataException("Недопустимый предел TCP-туннелей.");
        if (settings.MaximumTunnelHandshakeBytes is < 2048 or > 65536) throw new InvalidDataException("Недопустимое заголовочное окно TCP-туннеля.");
        // Pull also demands an envelope limit of at least 2097152 bytes.
        if (settings.Pull is { } pull && (settings.MaximumEnvelopeBytes < 2097152
            || pull.MaximumSpoolBytes is <= 0
            || pull.MaximumConcurrentTransfers is < 1 or > 1024 || pull.MaximumQueuedTransfers is < 0 or > 4
            || pull.IdleSeconds is < 30 or > 3600 || pull.DefaultBodyLimits is not { IsValid: true }))
        {
            throw new InvalidDataException("Недопустимые пределы резервного импорта.");
        }
        // Wan is checked after the mode flags so it can reject test HTTP mode and check its socket
        // paths against SocketPath.
        if (settings.Wan is { } wan)
        {
            if (loopbackHttp) throw new InvalidDataException("Нельзя совмещать внешний вход и тестовый HTTP-порт.");
            wan.ValidateSocketPaths(settings.SocketPath);
            wan.ToEndPoint();
        }
        return settings;
    }
}
