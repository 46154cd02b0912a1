/*
 * Loads local relay settings from a small regular file and checks where its Unix socket is placed
 * and which source addresses it allows. LoadConfig is generic over the target type, and the
 * setting name is used only in its error message. RequireSeparateSocket compares socket
 * directories through IsNestedDirectory and IsSameOrChild. ParseSource turns one address or CIDR
 * string into a network.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using BriviRa.Exchange;
using BriviRa.Gateway;

namespace BriviRa;

internal sealed record LocalRelaySettings(string SocketPath, string[] AllowedSources, LocalRelayPeer[] Peers, LocalRelayRoute[] Routes, bool AllowHttpOnTestStand = false,
    LocalRelaySelfRoute[]? SelfRoutes = null)
{
    /// <summary>
    /// 32 KiB limit; as with the registry, reading one extra byte shows whether the file is larger.
    /// </summary>
    private const int MaximumFileBytes = 32768;

    public static LocalRelaySettings Load(string path) => LoadConfig<LocalRelaySettings>(path, "BRIVIRA_LOCAL_RELAY_CONFIG");

    internal static T LoadConfig<T>(string path, string setting)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException(setting + " должен быть абсолютным путём.");
        // Directories, devices and reparse points are refused; only the file itself is checked,
        // not its parent directories or permissions.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException("Для настроек локального входа нужен обычный файл.");
        using var stream = File.OpenRead(path);
        var buffer = new byte[MaximumFileBytes + 1];
        var length = stream.ReadAtLeast(buffer, buffer.Length, false);
        if (length > MaximumFileBytes || length == 0) throw new InvalidDataException("Недопустимый размер настроек локального входа.");
        return CompactJose.Deserialize<T>(buffer.AsSpan(0, length));
    }
    public void RequireSeparateSocket(string adminSocket, string? exchangeSocket)
    {
        // The path must be absolute and must not end in a separator, so that it names a socket
        // file and not a directory.
        if (!Path.IsPathFullyQualified(SocketPath) || Path.EndsInDirectorySeparator(SocketPath)) throw new InvalidDataException("Укажите абсолютный путь к сокету локального входа.");
        var directory = Path.GetDirectoryName(Path.GetFullPath(SocketPath))!;
        // For example, a socket at /run/relay/in.sock and an admin socket at
        // /run/relay/admin/a.sock are refused, because /run/relay contains /run/relay/admin.
        if (IsNestedDirectory(directory, adminSocket) || exchangeSocket is not null && IsNestedDirectory(directory, exchangeSocket))
            throw new InvalidDataException("Локальный вход требует отдельного каталога Unix-сокета.");
    }
    public static IPNetwork ParseSource(string source)
    {
        if (source is null) throw new InvalidDataException("Укажите IP-адрес или сеть CIDR для локального входа.");
        var separator = source.IndexOf('/');
        var address = separator < 0 ? source : source[..separator];
        if (address.IndexOfAny(['%','[',']']) >= 0 || !IPAddress.TryParse(address, out var ip) || ip.IsIPv4MappedToIPv6 ||
            ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() != address) throw new InvalidDataException("Укажите IP-адрес или сеть CIDR для локального входа.");
        // A bare address becomes a single-host network: /32 for IPv4, /128 for IPv6.
        if (separator < 0) return new(ip, ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
        // A zero-length prefix would match every address of the family, so it is refused.
        return !IPNetwork.TryParse(source, out var network) || network.PrefixLength == 0
            ? throw new InvalidDataException("Укажите локальную сеть CIDR с ненулевой длиной префикса.") : network;
    }
    internal static bool IsNestedDirectory(string directory, string socket)
    {
        var socketDirectory = Path.GetDirectoryName(Path.GetFullPath(socket))!;
        // The check runs both ways, so the two directories must not be the same and neither may
        // contain the other.
        return IsSameOrChild(directory, socketDirectory) || IsSameOrChild(socketDirectory, directory);
    }
    private static bool IsSameOrChild(string path, string parent)
    {
        var relative = Path.GetRelativePath(parent, path);
        // A rooted result means a different root, and ".." or a path starting with "../" means
        // outside; for example, parent /a and path /a/b give "b" (child), and equal paths give "."
        // (same).
        return !Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
}

internal sealed record LocalRelayPeer(string Name, string Endpoint, string SigningSpki, string EncryptionSpki,
    bool AllowHttp = false, bool Ipv4Only = false);
