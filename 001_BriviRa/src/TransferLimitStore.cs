/*
 * Persists one pair of transfer limits in the single-row table transfer_limits (id 1): a maximum
 * between 1 and 1024 and a queue maximum between 0 and 4. Save creates the table, or adds the
 * queue column when an existing table lacks it. Load copes with a missing table, row or column by
 * returning null for whatever is absent. Both methods open a fresh connection and check the
 * installation ID inside BEGIN IMMEDIATE.
 */
namespace BriviRa;

public sealed class TransferLimitStore
{
    /// <summary>
    /// These constants are interpolated into the CHECK clauses in Save, so the C# ranges and the
    /// SQL ranges stay equal.
    /// </summary>
    public const int Minimum = 1;
    public const int Maximum = 1024;
    public const int MinimumQueueMaximum = 0;
    public const int MaximumQueueMaximum = 4;
    public const int DefaultQueueMaximum = 4;

    private readonly string databasePath;
    private readonly string installationId;

    internal TransferLimitStore(string databasePath, Guid installationId)
    {
        if (installationId == Guid.Empty)
            throw new ArgumentException("The installation ID is invalid.", nameof(installationId));

        this.databasePath = databasePath;
        this.installationId = installationId.ToString("D");
    }

    /// <summary>
    /// Returns (null, null) when the table or its row is missing, and a null queue maximum when the
    /// column does not exist. A stored value outside its range throws InvalidDataException.
    /// </summary>
    public (int? Maximum, int? QueueMaximum) Load()
    {
        using var database = Database.Open(databasePath, false);
        database.Execute("BEGIN IMMEDIATE;");
        ExchangeReplayStore.RequireInstallationId(database, installationId);
        using (var row = database.Prepare("SELECT 1 FROM sqlite_schema WHERE type = 'table' AND name = 'transfer_limits';"))
        {
            if (!row.Step())
                return (null, null);
        }

        var supportsWaiting = HasQueueMaximum(database);
        using var statement = database.Prepare(supportsWaiting
            ? "SELECT maximum, queue_maximum FROM transfer_limits WHERE id = 1;"
            : "SELECT maximum FROM transfer_limits WHERE id = 1;");
        if (!statement.Step())
            return (null, null);

        var maximum = statement.ReadInteger(0);
        if (maximum is < Minimum or > Maximum)
            throw new InvalidDataException("The stored transfer limit is invalid.");
        // Both values have already been range-checked, so the int casts below cannot truncate.
        if (!supportsWaiting)
            return ((int)maximum, null);

        var queueMaximum = statement.ReadInteger(1);
        if (queueMaximum is < MinimumQueueMaximum or > MaximumQueueMaximum)
            throw new InvalidDataException("The stored transfer waiting limit is invalid.");
        return ((int)maximum, (int)queueMaximum);
    }

    public void Save(int maximum, int queueMaximum)
    {
        if (maximum is < Minimum or > Maximum)
            throw new ArgumentOutOfRangeException(nameof(maximum));
        if (queueMaximum is < MinimumQueueMaximum or > MaximumQueueMaximum)
            throw new ArgumentOutOfRangeException(nameof(queueMaximum));

        using var database = Database.Open(databasePath, false);
        database.Execute("BEGIN IMMEDIATE;");
        ExchangeReplayStore.RequireInstallationId(database, installationId);
        // CREATE IF NOT EXISTS leaves an existing table unchanged, hence the separate column check
        // that follows. When the column is added, existing rows get the default queue maximum of
        // 4.
        database.Execute($"""
            CREATE TABLE IF NOT EXISTS transfer_limits (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                maximum INTEGER NOT NULL CHECK (maximum BETWEEN {Minimum} AND {Maximum}),
                queue_maximum INTEGER NOT NULL DEFAULT {DefaultQueueMaximum} CHECK (queue_maximum BETWEEN {MinimumQueueMaximum} AND {MaximumQueueMaximum})
            ) WITHOUT ROWID;
            """);
        if (!HasQueueMaximum(database))
        {
            database.Execute($"""
                ALTER TABLE transfer_limits ADD COLUMN queue_maximum INTEGER NOT NULL DEFAULT {DefaultQueueMaximum} CHECK (queue_maximum BETWEEN {MinimumQueueMaximum} AND {MaximumQueueMaximum});
                """);
        }

        // The upsert keeps id 1 as the table's only row.
        using var statement = database.Prepare(
            "INSERT INTO transfer_limits (id, maximum, queue_maximum) VALUES (1, ?, ?) " +
            "ON CONFLICT(id) DO UPDATE SET maximum = excluded.maximum, queue_maximum = excluded.queue_maximum;");
        statement.BindInteger(1, maximum);
        statement.BindInteger(2, queueMaximum);
        statement.Execute();
        database.Execute("COMMIT;");
    }

    private static bool HasQueueMaximum(Database database)
    {
        using var statement = database.Prepare("SELECT EXISTS(SELECT 1 FROM pragma_table_info('transfer_limits') WHERE name = 'queue_maximum');");
        return statement.Step() && statement.ReadInteger(0) == 1;
    }
}
