/*
 * Manages a time-limited learning window held in the single row id = 1 of learning_state. While
 * that window is active, it records verified peers in learning_candidates and grants them HTTP or
 * TCP scopes in learning_pairings. Each public method opens its own connection through Open, which
 * verifies the installation ID first. Methods that write wrap their reads and writes in a BEGIN
 * IMMEDIATE transaction, so the window check and the change see the same state. Missing tables are
 * treated as an unmanaged store and yield empty, null or false results instead of errors, except
 * in Enable. Expired windows are deleted lazily whenever ReadStatus or TryGetNow notices them.
 */
namespace BriviRa;

public sealed class LearningStore
{
    /// <summary>
    /// Rows per ListCandidates page; page 3, for example, skips the first 300 rows.
    /// </summary>
    public const int CandidatePageSize = 100;

    /// <summary>
    /// Default window length used by Enable() and InitializeForFirstSetup.
    /// </summary>
    private static readonly TimeSpan LearningDuration = TimeSpan.FromHours(72);
    /// <summary>
    /// Returned when the state table or its row is absent: no timestamps, and not active.
    /// </summary>
    private static readonly LearningStatus EmptyStatus = new(null, null, false);
    private readonly string _databasePath;
    private readonly string _installationId;
    private readonly TimeProvider _timeProvider;

    internal LearningStore(string databasePath, Guid installationId, TimeProvider timeProvider)
    {
        // The empty GUID is rejected because the identifier is handed to
        // ExchangeReplayStore.RequireInstallationId on every connection.
        if (installationId == Guid.Empty)
            throw new ArgumentException("The installation ID is invalid.", nameof(installationId));

        _databasePath = databasePath;
        // Kept in hyphenated "D" form, which is the text handed to RequireInstallationId on each
        // connection.
        _installationId = installationId.ToString("D");
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Reads without a transaction. An active window whose expiry is at or before now is deleted
    /// and the row read again, so callers normally get EmptyStatus after expiry.
    /// </summary>
    public LearningStatus ReadStatus()
    {
        using var database = Open();
        if (!CanManage(database))
            return EmptyStatus;

        var status = Read(database);
        var now = _timeProvider.GetUtcNow();
        if (!status.IsActive || status.ExpiresAtUtc!.Value > now)
            return status;

        // The delete matches the exact timestamps just read. If another connection re-enables the
        // window in between, its new row survives, and the re-read returns it.
        using (var delete = database.Prepare("DELETE FROM learning_state WHERE id = 1 AND enabled_at_utc_ticks = ? AND expires_at_utc_ticks = ?;"))
        {
            delete.BindInteger(1, status.EnabledAtUtc!.Value.UtcTicks);
            delete.BindInteger(2, status.ExpiresAtUtc.Value.UtcTicks);
            delete.Execute();
            return Read(database);
        }
    }

    public LearningStatus Enable()
    {
        return Enable(LearningDuration);
    }

    public LearningStatus Enable(TimeSpan duration)
    {
        return Enable(duration, false);
    }

    public void InitializeForFirstSetup()
    {
        Enable(LearningDuration, true);
    }

    /// <summary>
    /// Shared by Enable and first setup. Unlike the readers it does not check CanManage, so a
    /// missing learning_state or transfer table makes Prepare or Execute throw DatabaseException.
    /// </summary>
    private LearningStatus Enable(TimeSpan duration, bool initializeOnly)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(duration, TimeSpan.Zero);
        using var database = Open();
        // IMMEDIATE takes the write lock up front, so the state read below cannot change before
        // the upsert.
        database.Execute("BEGIN IMMEDIATE;");
        PurgeExpiredTransferApprovals(database);
        var now = _timeProvider.GetUtcNow();
        var enabledAt = now.ToUniversalTime();
        // Rejects a duration that would push the expiry past DateTimeOffset.MaxValue, so the Add
        // below cannot overflow. For example, an enable time 10 ticks before the maximum allows a
        // duration of at most 10 ticks.
        if (duration.Ticks > DateTimeOffset.MaxValue.UtcTicks - enabledAt.UtcTicks)
            throw new ArgumentOutOfRangeException(nameof(duration));
        var current = Read(database);
        // An existing window is kept rather than extended. First setup keeps any existing row,
        // even a revoked or expired one, while Enable keeps only an active window whose expiry is
        // still after now. A window with one hour left is returned unchanged, whereas a revoked
        // one is overwritten with fresh times.
        if (current.EnabledAtUtc is not null && (initializeOnly || (current.IsActive && !(current.ExpiresAtUtc <= now))))
        {
            database.Execute("COMMIT;");
            return current;
        }

        var expiresAt = enabledAt.Add(duration);
        // The upsert restarts the window from now and clears revoked.
        using (var update = database.Prepare("""
            INSERT INTO learning_state
                (id, enabled_at_utc_ticks, expires_at_utc_ticks, revoked)
            VALUES (1, ?, ?, 0)
            ON CONFLICT(id) DO UPDATE SET
                enabled_at_utc_ticks = excluded.enabled_at_utc_ticks,
                expires_at_utc_ticks = excluded.expires_at_utc_ticks,
                revoked = 0;
            """))
        {
            update.BindInteger(1, enabledAt.UtcTicks);
            update.BindInteger(2, expiresAt.UtcTicks);
            update.Execute();

            // Built from the values just written instead of re-reading the row.
            current = new LearningStatus(enabledAt, expiresAt, true);
        }

        database.Execute("COMMIT;");
        return current;
    }

    /// <summary>
    /// Sets only revoked and leaves the timestamps in place. With no row, the update touches
    /// nothing and Read returns EmptyStatus.
    /// </summary>
    public LearningStatus Disable()
    {
        using var database = Open();
        if (!CanManage(database))
            return EmptyStatus;
        database.Execute("BEGIN IMMEDIATE;");
        database.Execute("UPDATE learning_state SET revoked = 1 WHERE id = 1;");
        var status = Read(database);
        database.Execute("COMMIT;");
        return status;
    }

    public LearningCandidate[] ListCandidates(int page = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(page);
        using var database = Open();
        if (!CanManage(database))
            return [];
        // Checked once per call, so candidates still load when the pairings table does not exist
        // yet; their pairing lists are then empty.
        var includePairings = HasTable(database, "learning_pairings");
        // Sorting by first sighting, with fingerprint breaking ties, gives a total order that
        // LIMIT and OFFSET can page through.
        using var statement = database.Prepare($"""
            SELECT {CandidateColumns}
            FROM learning_candidates candidate
            ORDER BY candidate.first_seen_utc_ticks ASC, candidate.fingerprint ASC
            LIMIT ? OFFSET ?;
            """);
        statement.BindInteger(1, CandidatePageSize);
        // Multiplying as long keeps large page numbers from overflowing int; page 30,000,000 gives
        // offset 3,000,000,000.
        statement.BindInteger(2, page * (long)CandidatePageSize);
        var candidates = new List<LearningCandidate>();
        while (statement.Step())
            candidates.Add(ReadCandidate(database, statement, includePairings));
        return candidates.ToArray();
    }

    /// <summary>
    /// Returns a candidate only when its fingerprint appears both in trusted_participants and in
    /// learning_candidates; if either is missing, the result is null.
    /// </summary>
    public LearningCandidate? FindTrusted(string canonicalFingerprint)
    {
        ValidateCanonicalFingerprint(canonicalFingerprint);
        using var database = Open();
        if (!CanManage(database))
            return null;
        var includePairings = HasTable(database, "learning_pairings");
        using var statement = database.Prepare($"""
            SELECT {CandidateColumns}
            FROM trusted_participants trusted
            INNER JOIN learning_candidates candidate USING (fingerprint)
            WHERE trusted.fingerprint = ?;
            """);
        statement.BindText(1, canonicalFingerprint);
        return statement.Step() ? ReadCandidate(database, statement, includePairings) : null;
    }

    public bool TryRecordVerified(string signingSpki, string? role, string? name, string? address, string? observedIp, string? profile, string requestId, long issuedAtUnixSeconds)
    {
        return TryRecordVerified(signingSpki, role, name, address, observedIp, profile, requestId, issuedAtUnixSeconds, null);
    }

    /// <summary>
    /// Records or refreshes a verified peer as a candidate while the learning window is active.
    /// observedAt is the observation time; null means the store's clock.
    /// </summary>
    private bool TryRecordVerified(string signingSpki, string? role, string? name, string? address, string? observedIp, string? profile, string requestId, long issuedAtUnixSeconds, DateTimeOffset? observedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(signingSpki);
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        // The stored key is the canonical form derived from the base64-decoded SPKI bytes. Invalid
        // base64 throws FormatException before any connection is opened.
        var fingerprint = BlacklistKeys.Canonical(Convert.FromBase64String(signingSpki));
        using var database = Open();
        // Without the state table or the candidates table, nothing is recorded.
        if (!CanManage(database) || !HasTable(database, "learning_candidates"))
            return false;
        database.Execute("BEGIN IMMEDIATE;");
        if (!TryGetNow(database, out var nowTicks))
        {
            // Commits rather than rolling back, so an expired state row that TryGetNow deleted
            // stays deleted.
            database.Execute("COMMIT;");
            return false;
        }
        // ?8 fills both first and last seen on insert. On conflict, first_seen_utc_ticks is left
        // alone, so only the last sighting and the descriptive fields change.
        using (var upsert = database.Prepare("""
            INSERT INTO learning_candidates
                (fingerprint, signing_spki, role, name, address, observed_ip, profile, first_seen_utc_ticks, last_seen_utc_ticks)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?8)
            ON CONFLICT(fingerprint) DO UPDATE SET
                signing_spki = excluded.signing_spki,
                role = excluded.role,
                name = excluded.name,
                address = excluded.address,
                observed_ip = excluded.observed_ip,
                profile = excluded.profile,
                last_seen_utc_ticks = excluded.last_seen_utc_ticks;
            """))
        {
            upsert.BindText(1, fingerprint);
            upsert.BindText(2, signingSpki);
            // Nulls are stored as empty text. ReadCandidate maps an empty address and observed IP
            // back to null, but returns role, name and profile as empty strings.
            upsert.BindText(3, role ?? "");
            upsert.BindText(4, name ?? "");
            upsert.BindText(5, address ?? "");
            upsert.BindText(6, observedIp ?? "");
            upsert.BindText(7, profile ?? "");
            upsert.BindInteger(8, observedAt?.UtcTicks ?? nowTicks);
            upsert.Execute();
        }
        database.Execute("COMMIT;");
        return true;
    }

    public bool TryGrantHttp(string canonicalFingerprint, string origin)
    {
        return TryGrantPairing(canonicalFingerprint, PairingModes.Http, origin);
    }

    public bool TryGrantTcp(string canonicalFingerprint, string route)
    {
        return TryGrantPairing(canonicalFingerprint, PairingModes.Tcp, route);
    }

    private bool TryGrantPairing(string canonicalFingerprint, string mode, string scope)
    {
        ValidateCanonicalFingerprint(canonicalFingerprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(scope, nameof(scope));
        using var database = Open();
        if (!CanManage(database))
            return false;
        database.Execute("BEGIN IMMEDIATE;");
        // Evaluated before the table check, so an expired window is deleted on either path.
        var isLearning = TryGetNow(database, out var nowTicks);
        if (!HasTable(database, "learning_pairings"))
        {
            // Outside the window, a missing pairings table means no grant can exist. Inside the
            // window, the table is created on demand.
            if (!isLearning)
            {
                database.Execute("COMMIT;");
                return false;
            }

            CreatePairingTable(database);
        }

        bool exists;
        bool added;
        // Yields a row only if the candidate exists, and that row holds 1 when the same mode and
        // scope is already granted.
        using (var lookup = database.Prepare("""
            SELECT EXISTS(
                SELECT 1 FROM learning_pairings pairing
                WHERE pairing.fingerprint = candidate.fingerprint AND pairing.mode = ?2 AND pairing.scope = ?3)
            FROM learning_candidates candidate
            WHERE candidate.fingerprint = ?1;
            """))
        {
            lookup.BindText(1, canonicalFingerprint);
            lookup.BindText(2, mode);
            lookup.BindText(3, scope);
            exists = lookup.Step();
            added = exists && lookup.ReadInteger(0) == 1L;
        }

        // The cases are: an unknown candidate returns false; an existing grant returns true even
        // outside the window; a new grant is written and returns true only while learning, and
        // otherwise returns false.
        if (isLearning && exists && !added)
        {
            RecordPairing(database, canonicalFingerprint, mode, scope);
            added = true;
        }
        database.Execute("COMMIT;");
        return added;
    }

    private static void RecordPairing(Database database, string canonicalFingerprint, string mode, string scope)
    {
        // OR IGNORE turns a repeated fingerprint, mode and scope into a no-op instead of a primary
        // key error.
        using var statement = database.Prepare("""
            INSERT OR IGNORE INTO learning_pairings
                (fingerprint, mode, scope)
            VALUES (?, ?, ?);
            """);
        statement.BindText(1, canonicalFingerprint);
        statement.BindText(2, mode);
        statement.BindText(3, scope);
        statement.Execute();
    }

    /// <summary>
    /// Both callers run this inside their IMMEDIATE transaction. nowTicks is always set from the
    /// clock, even when false is returned. An expiry at exactly now counts as expired, and then the
    /// state row is deleted outright, whatever its timestamps.
    /// </summary>
    private bool TryGetNow(Database database, out long nowTicks)
    {
        var status = Read(database);
        nowTicks = _timeProvider.GetUtcNow().UtcTicks;
        if (!status.IsActive)
            return false;
        if (status.ExpiresAtUtc!.Value.UtcTicks > nowTicks)
            return true;

        database.Execute("DELETE FROM learning_state WHERE id = 1;");
        return false;
    }

    /// <summary>
    /// Accepts only strings that BlacklistKeys.Normalize returns unchanged under ordinal
    /// comparison, so any input it would rewrite is rejected rather than normalized.
    /// </summary>
    private static void ValidateCanonicalFingerprint(string value)
    {
        if (!string.Equals(BlacklistKeys.Normalize(value), value, StringComparison.Ordinal))
            throw new ArgumentException("The canonical fingerprint form is invalid.", nameof(value));
    }

    private Database Open()
    {
        var database = Database.Open(_databasePath, create: false);
        try
        {
            // The installation check runs on every connection. If it fails, the handle is closed before the
            // exception propagates.
            ExchangeReplayStore.RequireInstallationId(database, _installationId);
            return database;
        }
        catch
        {
            database.Dispose();
            throw;
        }
    }

    private static bool CanManage(Database database)
    {
        return HasTable(database, "learning_state");
    }

    /// <summary>
    /// Matches the schema name among tables only; a view or index with that name does not count.
    /// </summary>
    private static bool HasTable(Database database, string name)
    {
        using var statement = database.Prepare("SELECT EXISTS(SELECT 1 FROM sqlite_schema WHERE type = 'table' AND name = ?);");
        statement.BindText(1, name);
        return statement.Step() && statement.ReadInteger(0) == 1L;
    }

    private static LearningStatus Read(Database database)
    {
        using var statement = database.Prepare("""
            SELECT
                enabled_at_utc_ticks,
                expires_at_utc_ticks,
                revoked
            FROM learning_state
            WHERE id = 1;
            """);
        if (!statement.Step())
            return EmptyStatus;

        // Timestamps are stored as UTC ticks; the third argument is true when revoked is 0.
        return new LearningStatus(
            ReadTimestamp(statement, 0),
            ReadTimestamp(statement, 1),
            statement.ReadInteger(2) == 0L);
    }

    /// <summary>
    /// The column order here fixes the indexes 0 to 8 that ReadCandidate reads.
    /// </summary>
    private const string CandidateColumns = """
        candidate.fingerprint, candidate.signing_spki, candidate.role, candidate.name, candidate.address,
        candidate.observed_ip, candidate.profile, candidate.first_seen_utc_ticks, candidate.last_seen_utc_ticks
        """;

    /// <summary>
    /// Runs a second statement on the same connection while the caller's statement is positioned on
    /// a row. Mode HTTP goes to the HTTP list and every other mode to TCP, and ordering by mode
    /// then scope leaves each list sorted by scope.
    /// </summary>
    private static LearningCandidate ReadCandidate(Database database, Database.Statement statement, bool includePairings)
    {
        var fingerprint = statement.ReadText(0);
        var http = new List<string>();
        var tcp = new List<string>();
        if (includePairings)
        {
            using var pairings = database.Prepare("""
                SELECT mode, scope
                FROM learning_pairings
                WHERE fingerprint = ?
                ORDER BY mode ASC, scope ASC;
                """);
            pairings.BindText(1, fingerprint);
            while (pairings.Step())
                (pairings.ReadText(0) == PairingModes.Http ? http : tcp).Add(pairings.ReadText(1));
        }
        return new LearningCandidate(
            fingerprint,
            statement.ReadText(1),
            statement.ReadText(2),
            statement.ReadText(3),
            NullableText(statement.ReadText(4)),
            NullableText(statement.ReadText(5)),
            statement.ReadText(6),
            ReadTimestamp(statement, 7),
            ReadTimestamp(statement, 8),
            [.. http],
            [.. tcp]);
    }

    private static string? NullableText(string value)
    {
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Ticks are read as UTC; a value outside DateTimeOffset's range makes the constructor throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static DateTimeOffset ReadTimestamp(Database.Statement statement, int column)
    {
        return new DateTimeOffset(statement.ReadInteger(column), TimeSpan.Zero);
    }

    /// <summary>The pairing modes that the learning_pairings CHECK allows.</summary>
    private static class PairingModes
    {
        public const string Http = "HTTP";
        public const string Tcp = "TCP";
    }

    private static void CreatePairingTable(Database database)
    {
        // ON DELETE CASCADE removes a candidate's grants along with the candidate, which relies on
        // Database.Open enabling foreign keys.
        database.Execute("""
            CREATE TABLE IF NOT EXISTS learning_pairings (
                fingerprint TEXT NOT NULL,
                mode TEXT NOT NULL CHECK (mode IN ('HTTP', 'TCP')),
                scope TEXT NOT NULL,
                PRIMARY KEY (fingerprint, mode, scope),
                FOREIGN KEY (fingerprint) REFERENCES learning_candidates(fingerprint) ON DELETE CASCADE
            ) WITHOUT ROWID, STRICT;
            """);
    }

    /// <summary>
    /// Nonces are deleted before their approvals because the nonce subquery selects the very
    /// approvals about to be removed. Database.Execute runs all three statements in one call. The
    /// cutoff comes from SQLite's own clock, not from the store's TimeProvider.
    /// </summary>
    private static void PurgeExpiredTransferApprovals(Database database)
    {
        database.Execute("""
            DELETE FROM transfer_nonces WHERE approval_id IN (
                SELECT id FROM transfer_approvals
                WHERE responded_utc_ticks IS NOT NULL
                    AND responded_utc_ticks <= unixepoch('now') * 10000000 - 621355968000000000
            );
            DELETE FROM transfer_approvals
            WHERE responded_utc_ticks IS NOT NULL
                AND responded_utc_ticks <= unixepoch('now') * 10000000 - 621355968000000000;
            DELETE FROM transfer_leases
            WHERE expires_utc_ticks <= unixepoch('now') * 10000000 - 621355968000000000;
            """);
    }
}
