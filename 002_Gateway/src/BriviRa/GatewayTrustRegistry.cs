/*
 * Holds the set of trusted peer keys, read from one registry file that is checked and parsed again
 * on every lookup, so edits to the file take effect without a restart. The constructor reads the
 * file once, so a bad registry fails construction. Lookups try the file entries first, then the
 * manual store, then the learned store. When a WAN key set is given, only keys in that set with
 * the gateway role are accepted, and learned keys are never used. Entries added by hand must pass
 * the same checks as file entries and must not repeat a key already in the file.
 */
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BriviRa.Exchange;
using BriviRa.Gateway;
using GatewayTrustEntry = global::Gateway.TrustEntry;

namespace BriviRa;

/// <summary>
/// Durable trust registry. It rejects registries in non-physical directories, linked or loosely permissioned
/// files, empty or oversized files, invalid entries and repeated keys. Explicit entries come from the registry
/// file and the manual store; the learned store is consulted only outside WAN lookups.
/// </summary>
internal sealed class GatewayTrustRegistry
{
    /// <summary>
    /// Registry size limit of 256 KiB; the read buffer is one byte larger so that an oversized file
    /// can be detected.
    /// </summary>
    private const int MaximumRegistryBytes = 262144;
    private readonly string _path;
    private readonly HttpRouteTable _httpRoutes;
    private readonly TcpRouteTable _tcpRoutes;
    private readonly ManualTrustStore? _manual;
    private readonly LearningStore? _learning;
    private readonly Func<string,byte[]> _validateIdentity;

    public GatewayTrustRegistry(string path, HttpRouteTable httpRoutes, TcpRouteTable tcpRoutes,
        ManualTrustStore? manual = null, LearningStore? learning = null, Func<string,byte[]>? validateIdentity = null)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Укажите абсолютный путь реестра доверия.", nameof(path));
        _path = Path.GetFullPath(path);
        _httpRoutes = httpRoutes;
        _tcpRoutes = tcpRoutes;
        _manual = manual;
        _learning = learning;
        ArgumentNullException.ThrowIfNull(validateIdentity);
        _validateIdentity = validateIdentity;
        // The result is discarded; this call only makes a missing, unsafe or invalid registry
        // throw here instead of at the first lookup.
        _ = ReadEntries();
    }
    public GatewayTrustEntry? Find(string keyId, IReadOnlySet<string>? wanKeyIds = null)
    {
        // A WAN key set works as an allowlist, so keys outside it are refused before any store is
        // searched.
        if (wanKeyIds is not null && !wanKeyIds.Contains(keyId)) return null;
        var entry = FindExplicit(keyId);
        if (wanKeyIds is not null) return entry?.Role == "gateway" ? entry : null;
        if (entry is not null) return entry;
        // The learned store is keyed by fingerprint: the Base64Url key id is decoded to bytes and
        // written as uppercase hex after "SHA256:".
        var sha256 = "SHA256:" + Convert.ToHexString(Base64Url.DecodeFromChars(keyId.AsSpan()));
        var learned = _learning?.FindTrusted(sha256);
        return learned is null ? null : new GatewayTrustEntry(learned.SigningSpki, learned.Role, learned.Origins, learned.Name, learned.TcpRoutes) { IsLearned = true };
    }
    private GatewayTrustEntry? FindExplicit(string keyId)
    {
        // File entries win over manual ones for the same key id, so the manual store cannot
        // override a registry entry.
        if (ReadEntries().TryGetValue(keyId, out var registered)) return registered;
        var manual = _manual?.Find(keyId);
        return manual is null ? null : CompactJose.Deserialize<GatewayTrustEntry>(Encoding.UTF8.GetBytes(manual));
    }
    public bool AddManually(GatewayTrustEntry entry)
    {
        var identity = ValidateEntry(entry); var keyId = CompactJose.GetKeyId(identity);
        // Returns false without touching the manual store if the key is already in the file or no
        // manual store exists; otherwise returns the store's own result. The fingerprint is
        // SHA-256 of the validated identity bytes.
        return !ReadEntries().ContainsKey(keyId) && _manual is not null && _manual.Add(keyId, "SHA256:" + Convert.ToHexString(SHA256.HashData(identity)),
            Encoding.UTF8.GetString(CompactJose.Serialize(entry)));
    }
    public bool HasExplicitTrust(string keyId) => ReadEntries().ContainsKey(keyId) || _manual?.Find(keyId) is not null;
    private Dictionary<string,GatewayTrustEntry> ReadEntries()
    {
        // Every ancestor directory up to the root must be a real directory and not a reparse point
        // such as a symlink or junction.
        for (var current = Directory.GetParent(_path); current is not null; current = current.Parent)
            if ((current.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                throw new InvalidDataException("Каталог реестра доверия должен быть физическим.");
        var isSpecial = (File.GetAttributes(_path) & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0;
        // Outside Windows the file mode must be exactly owner-read (0400) or owner-read-write
        // (0600); any group, other or execute bit is rejected.
        if (isSpecial || (!OperatingSystem.IsWindows() && File.GetUnixFileMode(_path) is not (UnixFileMode.UserRead or
            (UnixFileMode.UserWrite | UnixFileMode.UserRead))))
            throw new InvalidDataException("Реестр доверия должен быть защищённым файлом.");
        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        var buffer = new byte[MaximumRegistryBytes + 1];
        // With throwOnEndOfStream false this returns fewer bytes at end of file, so a count above
        // the limit means the file is too large.
        var length = stream.ReadAtLeast(buffer, buffer.Length, false);
        if (length > MaximumRegistryBytes || length == 0) throw new InvalidDataException("Недопустимый размер реестра доверия.");
        // File records have the PqTrustEntry shape, and each PeerIdentity becomes the entry's
        // SigningSpki.
        var entries = _validateIdentity is null
            ? CompactJose.Deserialize<GatewayTrustEntry[]>(buffer.AsSpan(0, length))
            : CompactJose.Deserialize<PqTrustEntry[]>(buffer.AsSpan(0, length)).Select(entry => entry is null
                ? throw new InvalidDataException("Пустая запись реестра доверия Gateway.")
                : new GatewayTrustEntry(entry.PeerIdentity, entry.Role, entry.Origins, entry.Name, entry.TcpRoutes));
        var result = new Dictionary<string,GatewayTrustEntry>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            var identity = ValidateEntry(entry);
            // Keys are compared ordinally, and a repeated key id fails the whole registry instead
            // of letting the later entry replace the earlier one.
            if (!result.TryAdd(CompactJose.GetKeyId(identity), entry))
                throw new InvalidDataException("В реестре доверия повторяется открытый ключ.");
        }
        return result;
    }
    private byte[] ValidateEntry(GatewayTrustEntry? entry)
    {
        // The role must be client or gateway, and the SPKI must not be empty. Origins must be
        // present, and there must be at least one origin or TCP route. Every origin must be known
        // to the HTTP table and every TCP route must resolve. A name, if given, must be 1 to 128
        // characters long with no control characters.
        if (entry is null || entry.Role is not ("client" or "gateway") || entry.SigningSpki is not { Length: > 0 }
            || entry.Origins is null || (entry.Origins.Length + (entry.TcpRoutes?.Length ?? 0)) == 0 || entry.Origins.Any(origin => !_httpRoutes.ContainsOrigin(origin)) ||
            (entry.TcpRoutes?.Any(route => route is null || !_tcpRoutes.TryResolve(route, out _)) ?? false) ||
            entry.Name is string name && (name.Length > 128 || name.Length == 0 || name.Any(char.IsControl)))
            throw new InvalidDataException("Некорректная запись доверия.");
        // The bytes returned by the identity check are what the key id and fingerprint are
        // computed from.
        return _validateIdentity is null
            ? throw new InvalidOperationException("Для Gateway требуется проверка постквантового ключа.")
            : _validateIdentity(entry.SigningSpki);
    }

    /// <summary>
    /// The record shape of each element in the registry file's array.
    /// </summary>
    private sealed record PqTrustEntry(string PeerIdentity, string Role, string[]? Origins, string? Name, string[]? TcpRoutes);
}
