/*
 * Decides which remote peers may use the WAN listeners, keyed by the CompactJose key id of each
 * peer's validated identity bytes. No parsed copy is kept: Entries re-checks the file's location
 * and permissions, then reads and validates it on every lookup, so edits apply on the next call
 * and a broken file makes every lookup throw. Find and IsTrusted look in the file first and the
 * optional manual store second; only Find can fall back to the learning store.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BriviRa;
using BriviRa.Exchange;

namespace Gateway;

/// <summary>
/// Локальный авторитетный список узлов, допущенных через WAN-слушатели.
/// </summary>
internal sealed class TrustRegistry
{
    /// <summary>
    /// 256 KiB. Entries reads one byte more than this, so an oversized file is detected without
    /// reading it whole.
    /// </summary>
    private const int MaxFileSize = 262_144;

    private readonly string _path;
    private readonly HttpRouteTable _httpRoutes;
    private readonly TcpRouteTable _tcpRoutes;
    private readonly ManualTrustStore? _manual;
    private readonly LearningStore? _learning;
    /// <summary>
    /// Turns an entry's SigningSpki into identity bytes, throwing on rejection; the constructor
    /// requires it.
    /// </summary>
    private readonly Func<string, byte[]> _validateIdentity;

    public TrustRegistry(
        string path,
        HttpRouteTable httpRoutes,
        TcpRouteTable tcpRoutes,
        ManualTrustStore? manual = null,
        LearningStore? learning = null,
        Func<string, byte[]>? validateIdentity = null)
    {
        if (!Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("Файл WAN-доверия Gateway должен быть задан абсолютным путём.", nameof(path));
        }

        _path = Path.GetFullPath(path);
        _httpRoutes = httpRoutes;
        _tcpRoutes = tcpRoutes;
        _manual = manual;
        _learning = learning;
        ArgumentNullException.ThrowIfNull(validateIdentity);
        _validateIdentity = validateIdentity;
        // Loads the file once so that a missing, badly permissioned or malformed file fails
        // construction rather than the first lookup; the result is discarded.
        Entries();
    }

    public TrustEntry? Find(
        string keyId,
        IReadOnlySet<string>? wanKeyIds = null)
    {
        // With a WAN key-id set, only keys in the set count, and only file or manual entries with
        // the plain Role are returned; TcpRole and learned entries yield null.
        if (wanKeyIds is not null && !wanKeyIds.Contains(keyId))
        {
            return null;
        }

        TrustEntry? authoritative = FindAuthoritative(keyId);
        if (wanKeyIds is not null)
        {
            return authoritative?.Role == ReticulumPeerIdentity.Role ? authoritative : null;
        }
        if (authoritative is not null)
        {
            return authoritative;
        }

        // The learning store is looked up by the prefix plus upper-case hex of the raw key-id
        // bytes, so the base64url key id is decoded and re-encoded into that form.
        string fingerprint = ReticulumPeerIdentity.KeyIdPrefix
            + Convert.ToHexString(Base64Url.DecodeFromChars(keyId));
        LearningCandidate? learned = _learning?.FindTrusted(fingerprint);
        return learned is null
            ? null
            : new TrustEntry(learned.SigningSpki, learned.Role, learned.Origins, learned.Name, learned.TcpRoutes) { IsLearned = true };
    }

    private TrustEntry? FindAuthoritative(string keyId)
    {
        // An entry in the file wins over a manual-store entry with the same key id.
        if (Entries().TryGetValue(keyId, out TrustEntry? entry))
        {
            return entry;
        }

        string? json = _manual?.Find(keyId);
        return json is null
            ? null
            : CompactJose.Deserialize<TrustEntry>(Encoding.UTF8.GetBytes(json));
    }

    public bool AddManualEntry(TrustEntry entry)
    {
        byte[] identity = LoadValidatedIdentity(entry);
        string keyId = CompactJose.GetKeyId(identity);
        // Writes nothing and returns false when the key id is already in the file or there is no
        // manual store; otherwise it passes on what Add returns. The store gets the key id, a
        // prefixed SHA-256 hex fingerprint of the identity bytes, and the entry as JSON.
        return !Entries().ContainsKey(keyId)
            && _manual?.Add(
                keyId,
                ReticulumPeerIdentity.KeyIdPrefix + Convert.ToHexString(SHA256.HashData(identity)),
                Encoding.UTF8.GetString(CompactJose.Serialize(entry))) == true;
    }

    public bool IsTrusted(string keyId)
    {
        return Entries().ContainsKey(keyId) || _manual?.Find(keyId) is not null;
    }

    private Dictionary<string, TrustEntry> Entries()
    {
        // Every ancestor up to the root must be a plain directory, not a reparse point such as a
        // symbolic link.
        for (DirectoryInfo? ancestor = Directory.GetParent(_path); ancestor is not null; ancestor = ancestor.Parent)
        {
            if ((ancestor.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                != FileAttributes.Directory)
            {
                throw new InvalidDataException("Родительские каталоги файла WAN-доверия должны быть обычными каталогами.");
            }
        }
        // The file must not be a directory, device or reparse point. Outside Windows its mode must
        // be exactly owner-read or owner-read-write, so 0640 is rejected.
        if ((File.GetAttributes(_path)
            & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0
            || !OperatingSystem.IsWindows()
            && File.GetUnixFileMode(_path) is not
                (UnixFileMode.UserRead or (UnixFileMode.UserRead | UnixFileMode.UserWrite)))
        {
            throw new InvalidDataException("Файл WAN-доверия Gateway должен быть обычным личным файлом.");
        }

        using var stream = new FileStream(
            _path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        var buffer = new byte[MaxFileSize + 1];
        // Reads until the buffer fills or the stream ends; a length of MaxFileSize + 1 means the
        // file is too large.
        int length = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        if (length > MaxFileSize || length == 0)
        {
            throw new InvalidDataException("Длина файла WAN-доверия Gateway должна быть от 1 до 256 KiB.");
        }

        // Records are parsed as PeerTrustEntry, whose PeerIdentity becomes SigningSpki; a null
        // array element aborts the load.
        IEnumerable<TrustEntry> entries = _validateIdentity is null
            ? CompactJose.Deserialize<TrustEntry[]>(buffer.AsSpan(0, length))
            : CompactJose.Deserialize<PeerTrustEntry[]>(buffer.AsSpan(0, length))
                .Select(entry => entry is null
                    ? throw new InvalidDataException("Пустая запись реестра доверия Gateway.")
                    : new TrustEntry(entry.PeerIdentity, entry.Role, entry.Origins, entry.Name, entry.TcpRoutes));
        var result = new Dictionary<string, TrustEntry>(StringComparer.Ordinal);

        foreach (TrustEntry entry in entries)
        {
            byte[] identity = LoadValidatedIdentity(entry);
            // Two entries with the same key id make the whole file invalid instead of one of them
            // taking effect.
            if (!result.TryAdd(CompactJose.GetKeyId(identity), entry))
            {
                throw new InvalidDataException("В файле WAN-доверия для одного peer-id указано несколько записей.");
            }
        }
        return result;
    }

    private byte[] LoadValidatedIdentity(TrustEntry entry)
    {
        // Role must be Role or TcpRole and SigningSpki must not be empty. At least one origin or
        // TCP route is needed, so empty Origins with null TcpRoutes fails. Every origin must be
        // known to the HTTP table and every TCP route must be non-null and known to the TCP table.
        // A Name, when present, must be 1 to 128 characters with no control characters.
        if (entry is null
            || entry.Role is not (ReticulumPeerIdentity.Role or ReticulumPeerIdentity.TcpRole)
            || string.IsNullOrEmpty(entry.SigningSpki)
            || entry.Origins is null
            || entry.Origins.Length + (entry.TcpRoutes?.Length ?? 0) == 0
            || entry.Origins.Any(origin => !_httpRoutes.ContainsOrigin(origin))
            || entry.TcpRoutes?.Any(route => route is null || !_tcpRoutes.TryGetRoute(route, out _)) == true
            || entry.Name is { Length: > 128 or 0 }
            || entry.Name is not null && entry.Name.Any(char.IsControl))
        {
            throw new InvalidDataException("Запись WAN-доверия не прошла структурную проверку.");
        }

        return _validateIdentity is null
            ? throw new InvalidOperationException(
                "WAN-реестр доверия может принимать только бизнес-идентификаторы, проверенные BriviRa.")
            : _validateIdentity(entry.SigningSpki);
    }

    private sealed record PeerTrustEntry(
        string PeerIdentity,
        string Role,
        string[] Origins,
        string Name,
        string[]? TcpRoutes);
}
