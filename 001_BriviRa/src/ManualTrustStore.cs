/*
 * Reads and adds entries in the friend_keys table, which is keyed by key ID and holds a JSON text
 * payload. Each call opens its own connection and checks the installation ID. Any
 * DatabaseException is rethrown as an IOException, with the original as the inner exception.
 */
using System.IO;

namespace BriviRa;

public sealed class ManualTrustStore
{
    private readonly string _databasePath;
    private readonly string _installationId;

    internal ManualTrustStore(string databasePath, Guid installationId)
    {
        if (installationId == Guid.Empty)
            throw new ArgumentException("The installation ID is invalid.", nameof(installationId));
        _databasePath = databasePath;
        _installationId = installationId.ToString("D");
    }

    /// <summary>
    /// Returns null when the table has not been created yet or no row has the key; no transaction
    /// is used.
    /// </summary>
    public string? Find(string keyId)
    {
        try
        {
            using var database = Database.Open(_databasePath, create: false);
            ExchangeReplayStore.RequireInstallationId(database, _installationId);
            using var table = database.Prepare("SELECT EXISTS(SELECT 1 FROM sqlite_schema WHERE type = 'table' AND name = 'friend_keys');");
            if (!table.Step() || table.ReadInteger(0) != 1L)
                return null;

            using var statement = database.Prepare("SELECT plugin_ipc_json FROM friend_keys WHERE key_id = ? LIMIT 1;");
            statement.BindText(1, keyId);
            return statement.Step() ? statement.ReadText(0) : null;
        }
        catch (DatabaseException exception)
        {
            throw new IOException("The unified trust store could not be read.", exception);
        }
    }

    public bool Add(string keyId, string fingerprint, string entry)
    {
        try
        {
            using var database = Database.Open(_databasePath, create: false);
            // The installation check sits inside the transaction, so the check and the insert see
            // the same database state.
            database.Execute("BEGIN IMMEDIATE;");
            ExchangeReplayStore.RequireInstallationId(database, _installationId);
            // The table is created on the first Add.
            database.Execute("""
                CREATE TABLE IF NOT EXISTS friend_keys (
                    key_id TEXT PRIMARY KEY NOT NULL,
                    fingerprint TEXT NOT NULL,
                    plugin_ipc_json TEXT NOT NULL,
                    trusted INTEGER NOT NULL
                ) WITHOUT ROWID;
                """);
            using (var insert = database.Prepare("""
                INSERT INTO friend_keys (key_id, fingerprint, plugin_ipc_json, trusted)
                VALUES (?, ?, ?, 1)
                ON CONFLICT DO NOTHING;
                """))
            {
                insert.BindText(1, keyId);
                // Only the fingerprint is normalized; the key ID and entry are stored as given.
                insert.BindText(2, BlacklistKeys.Normalize(fingerprint));
                insert.BindText(3, entry);
                insert.Execute();
            }

            // ON CONFLICT DO NOTHING leaves an existing key ID untouched, so Changes is 0 and
            // false is returned; the first entry stored for a key wins.
            var added = database.Changes == 1;
            database.Execute("COMMIT;");
            return added;
        }
        catch (DatabaseException exception)
        {
            throw new IOException("The unified trust store could not be read.", exception);
        }
    }
}
