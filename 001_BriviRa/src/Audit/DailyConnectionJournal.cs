/*
 * Records connection events as JSON Lines, one file per local day in a configured time zone. The
 * constructor accepts only an existing directory at or below the working directory, with no
 * reparse points on its path and owner-only on Unix. It also takes a lock object shared with other
 * instances for that directory. Append validates the arguments, serializes the entry and picks the
 * day file. Then, under that lock and an exclusively opened gate file, it checks the file's last
 * byte, writes the line and flushes it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriviRa.Audit;

/// <summary>
/// Appends one validated JSON event per line to a daily file and flushes it to
/// disk under a process-wide lock for the journal directory. Appending after an
/// unterminated final line is refused.
/// </summary>
public sealed class DailyConnectionJournal
{
    public const int MaximumPageSize = 200;
    /// <summary>
    /// A line including its newline is therefore at most 4096 bytes: 4095 serialized bytes pass,
    /// 4096 are refused.
    /// </summary>
    private const int MaximumLineBytes = 4096;
    private const int MaximumScanBytes = 4_194_304;
    /// <summary>
    /// Octal 0700, required exactly, so 0750 is refused.
    /// </summary>
    private const UnixFileMode PrivateDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite |
                UnixFileMode.UserExecute;
    /// <summary>
    /// Octal 0600: the create mode for new files and the exact mode required of existing ones.
    /// </summary>
    private const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    /// <summary>
    /// A scheme that makes a bare host parse as an absolute URI, so its host type can be read.
    /// </summary>
    private const string HostProbePrefix = "journal://";
    /// <summary>
    /// Enums travel only as names, and nulls in non-nullable members and nesting beyond four levels
    /// fail deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // The schema has no extension members; reject them.
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 4,
        Converters =
        {
            new JsonStringEnumConverter<ConnectionOutcome>(allowIntegerValues: false),
            new JsonStringEnumConverter<ConnectionRejectionReason>(allowIntegerValues: false),
            new JsonStringEnumConverter<ConnectionPeerRole>(allowIntegerValues: false),
        },
    };
    /// <summary>
    /// Keyed by normalized path, compared case-insensitively on Windows, so instances given the
    /// same directory share one lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> DirectoryLocks = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly string _directory;
    private readonly TimeZoneInfo _timeZone;
    private readonly object _appendLock;

    public DailyConnectionJournal(string directory, TimeZoneInfo timeZone)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(timeZone);
        if (!Path.IsPathFullyQualified(directory))
            throw new ArgumentException("The journal directory must be an absolute path.", nameof(directory));
        // Full-path normalization plus trimming makes /srv/j/ and /srv/j one lock key.
        _directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // The journal directory is checked against the launch working directory
        // before any directory or file is touched.
        string relative = Path.GetRelativePath(Environment.CurrentDirectory, _directory);
        // With working directory /app, /app/journal gives journal and passes, while /var/log gives
        // ../var/log and fails. On Windows, another drive yields a rooted path and fails.
        if (Path.IsPathRooted(relative) || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ArgumentException(
                "The journal directory must be the launch working directory or an existing descendant.",
                nameof(directory));
        // Every component of the journal path, the leaf included, must be a real
        // directory and not a reparse point.
        for (DirectoryInfo? candidate = new(_directory); candidate != null; candidate = candidate.Parent)
            if ((File.GetAttributes(candidate.FullName) &
                 (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                throw new InvalidOperationException(
                    "The journal directory has an invalid path or a non-directory/symbolic link component.");
        if (!OperatingSystem.IsWindows() && File.GetUnixFileMode(_directory) != PrivateDirectory)
            throw new InvalidOperationException("The journal directory must be owner-only.");
        _timeZone = timeZone;
        _appendLock = DirectoryLocks.GetOrAdd(_directory, _ => new object());
    }

    public ConnectionJournalEntry Append(
        DateTimeOffset occurredAt,
        ConnectionSource source,
        ConnectionOutcome outcome,
        ConnectionRejectionReason? reason = null,
        VerifiedConnectionPeer? peer = null,
        string? protectionProfile = null,
        Guid? eventId = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Reject invalid enum values and a contradictory outcome/reason pair
        // before trusting its shape for event construction.
        if (!Enum.IsDefined(outcome) ||
            reason is { } illegalReason && !Enum.IsDefined(illegalReason) ||
            outcome == ConnectionOutcome.Allowed != !reason.HasValue ||
            outcome == ConnectionOutcome.UnknownPeer !=
            (reason == ConnectionRejectionReason.UnknownCertificate))
            throw new ArgumentException("The connection outcome and rejection reason are inconsistent.");
        // Allowed needs a peer with a role, UnknownPeer needs a peer, and MissingCertificate must
        // have none.
        if (outcome == ConnectionOutcome.Allowed && peer?.Role is null ||
            !((outcome != ConnectionOutcome.UnknownPeer || peer is not null) &&
              (reason != ConnectionRejectionReason.MissingCertificate || peer is null)))
            throw new ArgumentException("A peer is required only for a peer-attributable outcome.");
        if (peer is not null)
        {
            // A null fingerprint fails too, as null?.Length is null, not 71.
            string? fingerprint = peer.Fingerprint;
            // 71 is the 7 characters of `SHA256:` plus 64 hex digits. Normalizing must return
            // the input unchanged.
            if (fingerprint?.Length != 71 ||
                !string.Equals(BlacklistKeys.Normalize(fingerprint), fingerprint, StringComparison.Ordinal))
                throw new ArgumentException(
                    "The peer fingerprint must use the canonical `SHA256:` plus 64 uppercase-hex form.",
                    nameof(peer));
            // The role must be a defined value, and the name 1 to 128 characters without control
            // characters.
            if (peer.Role is { } role && !Enum.IsDefined(role) ||
                peer.Name is { } displayName && (displayName.Length is 0 or > 128 || displayName.Any(char.IsControl)) ||
                peer.Address is { } address && !IsPersistableAddress(address))
                throw new ArgumentException("The peer snapshot is malformed.", nameof(peer));
        }
        string? profile;
        // When given, the profile is 1 to 96 characters of ASCII letters, digits, -, ., : or _.
        if ((profile = protectionProfile) != null && (
            profile.Length is 0 or > 96 || profile.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '.' and not ':' and not '_')))
            throw new ArgumentException("The protection profile test identifier is malformed.", nameof(protectionProfile));
        // Null gets a new Guid below; only an explicit Guid.Empty is refused.
        if (eventId == Guid.Empty)
            throw new ArgumentException("The event ID must be present and non-zero.", nameof(eventId));
        var entry = new ConnectionJournalEntry(
            eventId ?? Guid.NewGuid(),
            occurredAt.ToUniversalTime(),
            FormatAddress(source.DirectIp),
            FormatAddress(source.ForwardedIp),
            outcome,
            reason,
            peer,
            protectionProfile);
        byte[] encoded = JsonSerializer.SerializeToUtf8Bytes(entry, Json);
        if (encoded.Length >= MaximumLineBytes)
            throw new ArgumentException("The serialized event must be shorter than 4096 UTF-8 bytes.");
        Array.Resize(ref encoded, encoded.Length + 1);
        encoded[^1] = (byte)'\n';

        // 23:30 UTC in a UTC+2 zone is 01:30 local the next day, so the event lands in the next
        // day's file.
        DateOnly localDate = DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(entry.OccurredAtUtc, _timeZone).DateTime);

        // The lock orders appends within this process; the gate file, opened with no sharing,
        // keeps other openers out until this append ends.
        lock (_appendLock)
        {
            // Hold the gate file exclusively for the whole append.
            using FileStream gate = Open(Path.Combine(_directory, ".wal"), FileShare.None);
            using FileStream stream = Open(FilePath(localDate), FileShare.ReadWrite);
            // Refuse to append after an unterminated final line.
            if (stream.Length > 0)
            {
                // Reading the last byte leaves the position at the end, and an empty file starts
                // at its end, so the write below appends.
                stream.Seek(-1, SeekOrigin.End);
                if (stream.ReadByte() != '\n')
                    throw new InvalidDataException(
                        "The current connection journal has a non-empty, malformed final fragment.");
            }
            stream.Write(encoded);
            // The line reaches the disk before the entry is returned.
            stream.Flush(flushToDisk: true);
            return entry;
        }
    }

    /// <summary>
    /// Invariant culture keeps the date digits in the file name independent of the current culture.
    /// </summary>
    private string FilePath(DateOnly date) =>
        Path.Combine(_directory, "connections-" +
            date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");

    /// <summary>
    /// Existing paths are validated by Exists; new files are created owner-only on Unix.
    /// </summary>
    private static FileStream Open(string path, FileShare share)
    {
        if (Exists(path))
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, share);
        var options = new FileStreamOptions
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = share,
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = PrivateFile;
        return new FileStream(path, options);
    }

    private static bool Exists(string path)
    {
        // Only FileNotFoundException means absent; other failures, and a wrong type or mode,
        // propagate as exceptions.
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            // Directories, devices and symbolic-link data paths are not ordinary
            // journal files, and a journal file must be owner-only. Never follow them.
            if ((attributes & (FileAttributes.Directory | FileAttributes.Device |
                FileAttributes.ReparsePoint)) != 0 ||
                !OperatingSystem.IsWindows() && File.GetUnixFileMode(path) != PrivateFile)
                throw new InvalidOperationException(
                    "A connection-journal data path has an invalid type or is not private.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
    }

    private static string? FormatAddress(IPAddress? address) =>
        address is null ? null : (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();

    private static bool IsPersistableAddress(string address)
    {
        // These characters could make the probe URI read user info, a path, query, fragment or
        // zone instead of a bare host.
        if (address.Length is 0 or > 260 ||
            address.Any(character => char.IsWhiteSpace(character) || char.IsControl(character) ||
                character is '#' or '%' or '/' or '?' or '@' or '\\'))
            return false;
        return IPAddress.TryParse(address, out _) ||
            Uri.TryCreate(HostProbePrefix + address, UriKind.Absolute, out Uri? uri) &&
            uri.HostNameType is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6;
    }
}
