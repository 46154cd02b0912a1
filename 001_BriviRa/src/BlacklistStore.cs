/*
 * Keeps a SQLite-backed list of blocked certificate fingerprints and hands its database path to
 * sibling stores for replay nonces, learning, manual trust and transfer limits. Opening a store
 * first checks that the database sits outside the application base directory, that every ancestor
 * is a real directory and that on POSIX the file and its directory are owner-only. It then loads
 * one SQLite library for the whole process and creates or opens the schema. Each later operation
 * opens a short-lived connection of its own. BlockedSenderGate uses the store to drop requests
 * from blocked peers before any response begins.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BriviRa;

/// <summary>
/// Holds only the database path, so each call opens and disposes its own connection instead of
/// sharing one.
/// </summary>
public sealed class BlacklistStore
{
    /// <summary>
    /// Rows returned per List page.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Exact mode the database's parent directory must have on POSIX: owner read, write and search,
    /// nothing for group or others.
    /// </summary>
    private const UnixFileMode PrivateDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    /// <summary>
    /// Guards the two process-wide fields below, which record the first SQLite library loaded.
    /// </summary>
    private static readonly object InitializationLock = new();
    private static string? _sqliteLibraryPath;
    private static bool _sqliteReady;
    private readonly string _databasePath;

    private BlacklistStore(string databasePath)
    {
        _databasePath = databasePath;
    }

    /// <summary>
    /// Creates the file and blocked_senders table when absent.
    /// </summary>
    public static BlacklistStore OpenExternal(string databasePath, string sqliteLibraryPath)
    {
        return Open(databasePath, sqliteLibraryPath, create: true);
    }

    /// <summary>
    /// Requires the file to exist already and only sets the busy timeout on it.
    /// </summary>
    public static BlacklistStore OpenExistingExternal(string databasePath, string sqliteLibraryPath)
    {
        return Open(databasePath, sqliteLibraryPath, create: false);
    }

    private static BlacklistStore Open(string databasePath, string sqliteLibraryPath, bool create)
    {
        var configuredPath = FullPath(databasePath, nameof(databasePath));
        var configuredLibrary = FullPath(
            sqliteLibraryPath,
            nameof(sqliteLibraryPath));
        // A relative result that neither is ".." nor starts with "../" lies inside the base
        // directory and is rejected, e.g. base /opt/app gives "data/b.db" for /opt/app/data/b.db,
        // which throws, while /var/lib/b.db gives "../../var/lib/b.db", which passes. A rooted
        // result means a different root, such as another drive.
        var configuredRelative =
            Path.GetRelativePath(AppContext.BaseDirectory, configuredPath);
        if (!Path.IsPathRooted(configuredRelative) &&
            configuredRelative != ".." &&
            !configuredRelative.StartsWith(
                ".." + Path.DirectorySeparatorChar,
                StringComparison.Ordinal))
            throw new ArgumentException(
                "The BriviRa database must stay outside the installation.",
                nameof(databasePath));
        // ProvisionFile returns the parent directory, so databaseFile names that directory, which
        // is why its mode is compared with PrivateDirectory.
        var databaseFile = ProvisionFile(configuredPath);
        ProvisionFile(configuredLibrary);
        // The library itself must exist here, since File.GetAttributes throws for a missing path.
        RejectSpecialFile(configuredLibrary);
        if (!OperatingSystem.IsWindows() &&
            File.GetUnixFileMode(databaseFile) != PrivateDirectory)
            throw new InvalidOperationException(
                "The BriviRa database must be a private single-user file.");
        // Runs before any Database call so the intended library is loaded first.
        EnsureSqlite(configuredLibrary);
        if (create && !File.Exists(configuredPath))
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None
            };
            // Applied only when the file is created, so a pre-existing file is judged by the mode
            // check below.
            if (!OperatingSystem.IsWindows())
                // Process umask may restrict, but never widen, an POSIX mode.
                options.UnixCreateMode = PrivateFile;
            try
            {
                // Creates an empty file and closes it at once, leaving SQLite to write the header.
                using (new FileStream(configuredPath, options)) { }
            }
            catch (IOException) when (File.Exists(configuredPath))
            {
                // Another identity initializer won the race.
            }
        }
        // Checked again after creation, so a directory, device or reparse point left at the path
        // stops the open.
        RejectSpecialFile(configuredPath);
        if (!OperatingSystem.IsWindows() &&
            File.GetUnixFileMode(configuredPath) != PrivateFile)
            throw new InvalidOperationException(
                "The local blacklist must be private to the BriviRa identity.");

        var database = Database.Open(configuredPath, create: false);
        try
        {
            if (create)
                database.Execute(
                    "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;" +
                    "CREATE TABLE IF NOT EXISTS blocked_senders (" +
                    "fingerprint TEXT PRIMARY KEY NOT NULL, first_added_unix_ms INTEGER NOT NULL" +
                    ") WITHOUT ROWID, STRICT;");
            else
                database.Execute("PRAGMA busy_timeout=5000;");
            return new BlacklistStore(configuredPath);
        }
        finally
        {
            database.Dispose();
        }
    }

    /// <summary>
    /// Returns how many fingerprints were newly inserted. Already-blocked ones count zero and keep
    /// their first timestamp.
    /// </summary>
    public int Add(IEnumerable<string> fingerprints)
    {
        ArgumentNullException.ThrowIfNull(fingerprints);
        var canonical = new HashSet<string>(StringComparer.Ordinal);
        var consumed = 0;
        foreach (var fingerprint in fingerprints)
        {
            // The cap counts raw items, duplicates included, so 4097 copies of one fingerprint
            // still throw.
            if (++consumed > 4096)
                throw new FormatException(
                    "A block request names too many certificates.");
            // Normalizing before the set collapses differently written forms of the same
            // fingerprint, e.g. ["a","a","b"] with "b" already stored gives two set entries and
            // returns 1.
            canonical.Add(BlacklistKeys.Normalize(fingerprint));
        }
        // An empty input never opens the database.
        if (canonical.Count == 0) return 0;
        using var database = Database.Open(_databasePath, create: false);
        // One immediate write transaction covers all inserts, so they share a single commit.
        database.Execute("BEGIN IMMEDIATE;");
        var added = 0;
        // One timestamp for the whole batch, so List orders its rows by fingerprint.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var fingerprint in canonical)
        {
            using var statement = database.Prepare(
                "INSERT OR IGNORE INTO blocked_senders " +
                "(fingerprint, first_added_unix_ms) VALUES (?, ?);");
            statement.BindText(1, fingerprint);
            statement.BindInteger(2, timestamp);
            statement.Step();
            // Changes is 1 after a real insert and 0 when the ignore clause skipped a duplicate
            // key.
            added += database.Changes;
        }
        database.Execute("COMMIT;");
        return added;
    }

    /// <summary>
    /// Pages are zero-based: page 2 binds offset 200 and returns rows 201 to 300 in oldest-first
    /// order, or an empty array past the end.
    /// </summary>
    public BlacklistEntry[] List(int page)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(page);
        using var database = Database.Open(_databasePath, create: false);
        using var statement = database.Prepare(
            "SELECT fingerprint, first_added_unix_ms FROM blocked_senders " +
            "ORDER BY first_added_unix_ms, fingerprint LIMIT ? OFFSET ?;");
        statement.BindInteger(1, PageSize);
        // The long cast keeps large page numbers from overflowing int, e.g. page 30,000,000 times
        // 100.
        statement.BindInteger(2, (long)page * PageSize);
        var entries = new List<BlacklistEntry>();
        while (statement.Step())
            entries.Add(new BlacklistEntry(
                statement.ReadText(0),
                DateTimeOffset.FromUnixTimeMilliseconds(
                    statement.ReadInteger(1))));
        return entries.ToArray();
    }

    /// <summary>
    /// Accepts only input that Normalize leaves unchanged, so lookups match the stored canonical
    /// form exactly.
    /// </summary>
    public bool Contains(string canonicalFingerprint)
    {
        if (!string.Equals(
                BlacklistKeys.Normalize(canonicalFingerprint),
                canonicalFingerprint,
                StringComparison.Ordinal))
            throw new ArgumentException(
                "The fingerprint is not canonical base64.",
                nameof(canonicalFingerprint));
        using var database = Database.Open(_databasePath, create: false);
        using var statement = database.Prepare(
            "SELECT 1 FROM blocked_senders WHERE fingerprint = ? LIMIT 1;");
        statement.BindText(1, canonicalFingerprint);
        return statement.Step();
    }

    /// <summary>
    /// Each Open method passes the same database file and installation id to the sibling store.
    /// </summary>
    public ExchangeReplayStore OpenReplayStore(
        Guid installationId,
        bool initialize = false)
    {
        return new ExchangeReplayStore(_databasePath, installationId, initialize);
    }

    public LearningStore OpenLearningStore(
        Guid installationId,
        TimeProvider? timeProvider = null)
    {
        return new LearningStore(
            _databasePath,
            installationId,
            timeProvider ?? TimeProvider.System);
    }

    public ManualTrustStore OpenManualTrustStore(Guid installationId)
    {
        return new ManualTrustStore(_databasePath, installationId);
    }

    public TransferLimitStore OpenTransferLimitStore(Guid installationId)
    {
        return new TransferLimitStore(_databasePath, installationId);
    }

    private static void EnsureSqlite(string sqliteLibraryPath)
    {
        lock (InitializationLock)
        {
            // The first caller fixes the library for the process. If LoadExactLibrary throws, the
            // path stays set while _sqliteReady stays false, so every later call throws.
            if (_sqliteLibraryPath is null)
            {
                _sqliteLibraryPath = sqliteLibraryPath;
                Database.LoadExactLibrary(sqliteLibraryPath);
                _sqliteReady = true;
            }
            // On Windows the path compares case-insensitively.
            if (!_sqliteReady || !string.Equals(
                    _sqliteLibraryPath,
                    sqliteLibraryPath,
                    OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "The process already uses a different SQLite library.");
        }
    }

    /// <summary>
    /// Rejects null, blank and relative paths, then returns the normalized absolute form.
    /// </summary>
    private static string FullPath(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (!Path.IsPathFullyQualified(value))
            throw new ArgumentException(
                "The path must be fully qualified.",
                parameterName);
        return Path.GetFullPath(value);
    }

    private static string ProvisionFile(string path)
    {
        var parent = Directory.GetParent(path)
            ?? throw new ArgumentException("The file has no parent directory.", nameof(path));
        // Walks from the parent up to the root. Each step must have the Directory flag without
        // ReparsePoint, so a symlinked or junctioned ancestor throws.
        for (var current = parent; current is not null; current = current.Parent)
        {
            var attrs = File.GetAttributes(current.FullName);
            if ((attrs & (FileAttributes.Directory | FileAttributes.ReparsePoint)) !=
                FileAttributes.Directory)
                throw new InvalidOperationException(
                    "A BriviRa data path component is not a real directory.");
        }
        return parent.FullName;
    }

    private static void RejectSpecialFile(string path)
    {
        // Any of the three flags rejects the path. File.GetAttributes throws when it is missing.
        if ((File.GetAttributes(path) &
             (FileAttributes.Directory | FileAttributes.Device |
              FileAttributes.ReparsePoint)) != 0)
            throw new InvalidOperationException(
                "The BriviRa data path is not an ordinary file.");
    }
}

/// <summary>
/// Drops connections whose verified certificate fingerprint is in the blacklist.
/// </summary>
public sealed class BlockedSenderGate
{
    private readonly BlacklistStore _store;
    private readonly ILogger<BlockedSenderGate> _logger;

    public BlockedSenderGate(
        BlacklistStore store,
        ILogger<BlockedSenderGate> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Returns true after aborting a blocked peer, false when the caller may continue. The span
    /// must come from an already verified peer.
    /// </summary>
    public bool AbortIfBlocked(HttpContext context, ReadOnlySpan<byte> verifiedSpki)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (verifiedSpki.IsEmpty)
            throw new ArgumentException(
                "The verified certificate fingerprint must not be empty.",
                nameof(verifiedSpki));
        // The response must not begin until the verified peer identity
        // proves the sender is allowed.
        if (context.Response.HasStarted)
            throw new InvalidOperationException(
                "Peer authentication must occur before the blacklist gate.");
        // Converts raw bytes to the canonical string form that Contains requires.
        var fingerprint = BlacklistKeys.Canonical(verifiedSpki);
        if (!_store.Contains(fingerprint)) return false;

        // Aborts the connection without writing a response, then logs the fingerprint.
        context.Abort();
        _logger.LogWarning(
            "Aborted a request from blacklisted certificate {Fingerprint}.",
            fingerprint);
        return true;
    }
}

/// <summary>
/// Records signer key and request id pairs so each exchange request can be accepted once, inside a
/// database bound to one installation id.
/// </summary>
public sealed class ExchangeReplayStore
{
    private readonly string _databasePath;
    private readonly string _installationId;

    internal ExchangeReplayStore(
        string databasePath,
        Guid installationId,
        bool initialize)
    {
        // ToString("D") yields 36 characters, which matches the CHECK on brivira_identity.id.
        if (installationId == Guid.Empty)
            throw new ArgumentException(
                "The installation identity must be non-empty.",
                nameof(installationId));
        _databasePath = databasePath;
        // The id is stored as text and compared ordinally on every use.
        _installationId = installationId.ToString("D");
        using var database = Database.Open(_databasePath, create: false);
        // Only an initializing caller creates the tables, and other callers fail in
        // RequireInstallationId when they are absent.
        if (initialize) Initialize(database);
        RequireInstallationId(database, _installationId);
        // Prunes expired nonces against SQLite's clock in whole seconds times 1000, e.g. at 1 s a
        // row expiring at 1500 ms is kept while one at 1000 ms is deleted.
        database.Execute(
            "DELETE FROM exchange_nonces WHERE expires_at_unix_ms <= " +
            "CAST(strftime('%s','now') AS INTEGER) * 1000;");
    }

    private void Initialize(Database database)
    {
        // The transaction begun here stays open until the COMMIT below, so schema creation and the
        // id insert land together.
        database.Execute(
            "BEGIN IMMEDIATE;" +
            "CREATE TABLE IF NOT EXISTS brivira_identity (" +
            "key TEXT PRIMARY KEY NOT NULL, id TEXT NOT NULL CHECK(length(id) = 36)" +
            ") WITHOUT ROWID, STRICT;" +
            "CREATE TABLE IF NOT EXISTS exchange_nonces (" +
            "signer_key_id TEXT NOT NULL, request_id TEXT NOT NULL, " +
            "expires_at_unix_ms INTEGER NOT NULL CHECK(expires_at_unix_ms >= 0), " +
            "PRIMARY KEY(signer_key_id,request_id)" +
            ") WITHOUT ROWID, STRICT;");
        // INSERT OR IGNORE keeps an id that is already there, so a different stored id survives
        // and is caught by the check that follows.
        using (var statement = database.Prepare(
                   "INSERT OR IGNORE INTO brivira_identity(key,id) " +
                   "VALUES('installation',?);"))
        {
            statement.BindText(1, _installationId);
            statement.Step();
        }
        RequireInstallationId(database, _installationId);
        database.Execute("COMMIT;");
    }

    /// <summary>
    /// Returns true only when this pair is stored for the first time. A repeat of a stored pair
    /// returns false, and expiresAt is saved as given.
    /// </summary>
    public bool TryReserve(
        string verifiedSignerKeyId,
        string requestId,
        long expiresAt)
    {
        using var database = Database.Open(_databasePath, create: false);
        // The identity is checked on every call, so swapping the file for another installation's
        // database fails here.
        RequireInstallationId(database, _installationId);
        using var statement = database.Prepare(
            "INSERT OR IGNORE INTO exchange_nonces " +
            "(signer_key_id,request_id,expires_at_unix_ms) VALUES (?,?,?);");
        statement.BindText(1, verifiedSignerKeyId);
        statement.BindText(2, requestId);
        statement.BindInteger(3, expiresAt);
        statement.Step();
        return database.Changes == 1;
    }

    /// <summary>
    /// Throws when the installation row is missing or its id differs ordinally from expected.
    /// </summary>
    internal static void RequireInstallationId(
        Database database,
        string expected)
    {
        using var statement = database.Prepare(
            "SELECT id FROM brivira_identity WHERE key='installation';");
        if (!statement.Step() ||
            !string.Equals(
                statement.ReadText(0),
                expected,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "The blacklist database belongs to another installation identity.");
    }
}

/// <summary>
/// Both times may be null, with IsActive carried as a separate flag.
/// </summary>
public sealed record LearningStatus(
    DateTimeOffset? EnabledAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    bool IsActive);

/// <summary>
/// One peer seen while learning, including all the addresses and routes it used.
/// </summary>
public sealed record LearningCandidate(
    string Fingerprint,
    string SigningSpki,
    string Role,
    string Name,
    string Address,
    string ObservedIp,
    string Profile,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    string[] Origins,
    string[] TcpRoutes);
