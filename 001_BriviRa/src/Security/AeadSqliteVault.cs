/*
 * Stores one secret in a SQLite database file as a single AES-GCM-encrypted row, with the 32-byte
 * key kept in a separate file and the caller's scope bound in as associated data. Read and
 * WriteNew both normalize and link-check the paths, turn the scope into associated data, and load
 * the key through ReadKeyFile, and each caller zeroes its key copy after use. The SQLite library
 * is loaded at run time from a given path. Database and Statement call its C functions through
 * delegates, and HeapString supplies NUL-terminated UTF-8 text. WriteNew must run first, because
 * Read reports a missing file, table or row as FileNotFoundException.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace BriviRa.Security;

public static class AeadSqliteVault
{
    /// <summary>
    /// AES-256 key length in bytes; ReadKeyFile requires the key file to be exactly this long.
    /// </summary>
    private const int KeySize = 32;
    /// <summary>
    /// GCM nonce length, matching the schema's CHECK of 12 bytes on the nonce column.
    /// </summary>
    private const int NonceSize = 12;
    /// <summary>
    /// Tag length given to AesGcm, which must match the schema's CHECK of 16 bytes on the tag
    /// column.
    /// </summary>
    private const int TagSize = 16;
    /// <summary>
    /// Upper bound of 1 MiB on the secret. GCM ciphertext is as long as its plaintext, so Read
    /// applies the same bound to the stored ciphertext.
    /// </summary>
    private const int MaximumSecretSize = 1024 * 1024;
    /// <summary>
    /// Read rejects a row whose version column differs, and the schema CHECK also pins the version
    /// to 1.
    /// </summary>
    private const int FormatVersion = 1;
    private const UnixFileMode OwnerRead = UnixFileMode.UserRead;
    private const UnixFileMode OwnerReadWrite = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    /// <summary>
    /// The singleton primary key with CHECK (singleton = 1) allows at most one row, so a second
    /// insert fails with a constraint error. The CHECKs reject non-blob values and wrong nonce or
    /// tag lengths at insert time, and Read checks type and length again on every read.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS vault_secret (
            singleton INTEGER NOT NULL PRIMARY KEY CHECK (singleton = 1),
            version INTEGER NOT NULL CHECK (version = 1),
            nonce BLOB NOT NULL CHECK (typeof(nonce) = 'blob' AND length(nonce) = 12),
            tag BLOB NOT NULL CHECK (typeof(tag) = 'blob' AND length(tag) = 16),
            ciphertext BLOB NOT NULL CHECK (typeof(ciphertext) = 'blob')
        );
        """;

    /// <summary>
    /// The caller receives the only reference to the returned plaintext array, and this method does
    /// not zero it. A wrong key, tampered row or different scope makes AesGcm.Decrypt throw a
    /// CryptographicException, and the partly filled plaintext buffer is zeroed before that
    /// exception leaves.
    /// </summary>
    public static byte[] Read(
        string databasePath,
        string sqliteLibraryPath,
        string keyFilePath,
        string scope)
    {
        (databasePath, sqliteLibraryPath, keyFilePath) =
            ValidateDistinctPaths(databasePath, sqliteLibraryPath, keyFilePath);
        byte[] associatedData = ValidateScope(scope);
        try
        {
            // Only probes that the path exists. A missing file already throws
            // FileNotFoundException, and the catch turns a missing parent directory into the same
            // type, so callers handle one exception for an absent vault.
            File.GetAttributes(databasePath);
        }
        catch (DirectoryNotFoundException exception)
        {
            throw new FileNotFoundException("The AEAD-wrapped SQLite vault is not present.", exception);
        }

        // The file is opened read-only and without SQLite's create flag, so a missing file is not
        // created.
        using var database = new Database(databasePath, sqliteLibraryPath, writable: false);
        using (var table = database.Prepare(
            "SELECT 1 FROM sqlite_schema WHERE type = 'table' AND name = 'vault_secret'"))
        {
            // Checks for the table first, so a file that exists but has no schema, such as one
            // created by WriteNew before its schema step, is reported as uninitialized instead of
            // as a prepare error.
            if (!table.Step())
            {
                throw new FileNotFoundException("The AEAD-wrapped SQLite vault is uninitialized.");
            }
        }
        using var statement = database.Prepare(
            "SELECT version, singleton, nonce, tag, ciphertext FROM vault_secret");
        if (!statement.Step())
        {
            throw new FileNotFoundException("The AEAD-wrapped SQLite vault is uninitialized.");
        }
        // Columns are read by position in the SELECT order: 0 version, 1 singleton, 2 nonce, 3
        // tag, 4 ciphertext. Integer also throws if a column is not stored as an integer.
        if (statement.Integer(0) != FormatVersion || statement.Integer(1) != 1)
        {
            throw new CryptographicException("The AEAD-wrapped SQLite vault format is invalid.");
        }

        // Nonce and tag must be exactly 12 and 16 bytes. Ciphertext must be 1 to 1,048,576 bytes,
        // the same range WriteNew accepts for the secret.
        byte[] nonce = statement.Blob(2, NonceSize, NonceSize);
        byte[] tag = statement.Blob(3, TagSize, TagSize);
        byte[] ciphertext = statement.Blob(4, 1, MaximumSecretSize);
        // The table must hold exactly one row, so a second row fails the read instead of the first
        // row being used.
        if (statement.Step())
        {
            throw new CryptographicException("The AEAD-wrapped SQLite vault contains multiple rows.");
        }

        // The key is loaded only after the row has passed every format check, which keeps it in
        // memory for the shortest span.
        byte[] key = ReadKeyFile(keyFilePath);
        byte[]? plaintext = null;
        try
        {
            // plaintext stays non-null while Decrypt can still throw, so the finally block zeroes
            // any partial output.
            plaintext = new byte[ciphertext.Length];
            using var gcm = new AesGcm(key, TagSize);
            // The associated data is the prefixed scope from ValidateScope, so a secret written
            // under one scope fails authentication when read under another.
            gcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            byte[] result = plaintext;
            // Clearing the local hands the array to the caller. Without this step, the finally
            // block would zero the secret being returned.
            plaintext = null;
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    /// <summary>
    /// Encrypts the secret under a fresh random nonce and inserts it as the single row, creating
    /// the database file if absent. If the table already holds a row, the insert fails on the
    /// singleton primary key and the transaction is rolled back, so an existing secret is not
    /// replaced.
    /// </summary>
    public static void WriteNew(
        string databasePath,
        string sqliteLibraryPath,
        string keyFilePath,
        string scope,
        ReadOnlySpan<byte> secret)
    {
        // Empty secrets are refused because Read requires at least one ciphertext byte.
        if (secret.IsEmpty || secret.Length > MaximumSecretSize)
        {
            throw new ArgumentOutOfRangeException(nameof(secret), "The vault secret is invalid.");
        }
        (databasePath, sqliteLibraryPath, keyFilePath) =
            ValidateDistinctPaths(databasePath, sqliteLibraryPath, keyFilePath);
        byte[] associatedData = ValidateScope(scope);
        // Drawn fresh on each call from the system random generator, since GCM needs a nonce that
        // is not reused with the same key.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] tag = new byte[TagSize];
        byte[] ciphertext = new byte[secret.Length];
        // Encryption finishes and the key is zeroed before any file is touched, so an unreadable
        // or invalid key file leaves no new database file behind.
        byte[] key = ReadKeyFile(keyFilePath);
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Encrypt(nonce, secret, ciphertext, tag, associatedData);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        // Creates the file, with owner-only permissions on Unix, before SQLite opens it. SQLite is
        // opened without its create flag, so the file has to exist first.
        CreateOwnerOnlyFile(databasePath);
        using var database = new Database(databasePath, sqliteLibraryPath, writable: true);
        // CREATE TABLE IF NOT EXISTS keeps an existing table and its row, so a repeated call
        // reaches the insert and fails there.
        database.Execute(Schema);
        try
        {
            // IMMEDIATE takes the write lock at the start, so a concurrent writer waits up to the
            // busy timeout instead of failing partway through.
            database.Execute("BEGIN IMMEDIATE");
            using (var statement = database.Prepare("""
                INSERT INTO vault_secret (singleton, version, nonce, tag, ciphertext)
                VALUES (1, 1, ?, ?, ?)
                """))
            {
                statement.Bind(1, nonce);
                statement.Bind(2, tag);
                statement.Bind(3, ciphertext);
                // An INSERT must finish with no result row and exactly one changed row. Step
                // already throws on errors such as the constraint failure from an existing
                // singleton row.
                if (statement.Step() || database.Changes != 1)
                {
                    throw new IOException("The SQLite vault secret could not be inserted.");
                }
            }
            database.Execute("COMMIT");
        }
        catch
        {
            // Rollback ignores its own result, so a rollback with no open transaction does not
            // hide the original exception.
            database.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Normalizes all three paths, requires the database and key paths to differ, and rejects
    /// either one if it is a link. The comparison ignores case on Windows. The library path is only
    /// normalized.
    /// </summary>
    private static (string Database, string SqliteLibrary, string KeyFile) ValidateDistinctPaths(
        string databasePath,
        string sqliteLibraryPath,
        string keyFilePath)
    {
        databasePath = NormalizeFilePath(databasePath);
        sqliteLibraryPath = NormalizeFilePath(sqliteLibraryPath);
        keyFilePath = NormalizeFilePath(keyFilePath);
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (databasePath.Equals(keyFilePath, comparison))
        {
            throw new ArgumentException("The database and key pathnames must be distinct.");
        }
        RejectLink(databasePath);
        RejectLink(keyFilePath);
        return (databasePath, sqliteLibraryPath, keyFilePath);
    }

    /// <summary>
    /// Relative paths are refused instead of being resolved against the current directory.
    /// GetFullPath then collapses segments such as '..' without touching the file system.
    /// </summary>
    private static string NormalizeFilePath(string path)
    {
        if (!Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("All pathnames must be absolute.");
        }
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// LinkTarget detects a symbolic link even when its target is missing, and the reparse-point
    /// flag also covers other link kinds on an existing Windows path. A path that does not exist
    /// passes.
    /// </summary>
    private static void RejectLink(string path)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget is not null || (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0))
        {
            throw new IOException("AEAD vault files cannot use filesystem links.");
        }
    }

    /// <summary>
    /// Builds the AES-GCM associated data from the scope. The scope must be 1 to 128 characters,
    /// drawn only from ASCII letters, digits and - . / : _, and it is placed after a fixed prefix.
    /// </summary>
    private static byte[] ValidateScope(string scope)
    {
        ArgumentException.ThrowIfNullOrEmpty(scope, nameof(scope));
        if (scope.Length > 128)
        {
            throw new ArgumentException("The vault scope is too long.", nameof(scope));
        }
        foreach (char character in scope)
        {
            bool allowed = char.IsAsciiLetterOrDigit(character) || character is
                '-' or '.' or '/' or ':' or '_';
            if (!allowed)
            {
                throw new ArgumentException("The vault scope contains an unsupported character.", nameof(scope));
            }
        }
        // The scope "gateway" gives the 33 ASCII bytes "brivira/sqlite-vault/v1/gateway". Every
        // allowed character is ASCII, so each one encodes as one byte.
        return System.Text.Encoding.ASCII.GetBytes("brivira/sqlite-vault/v1/" + scope);
    }

    /// <summary>
    /// Opens the key file once and runs every check on that same handle, so the permission and
    /// length checks apply to the file whose bytes are read.
    /// </summary>
    private static byte[] ReadKeyFile(string path)
    {
        using SafeFileHandle handle = OpenExistingKeyFile(path);
        if (!OperatingSystem.IsWindows())
        {
            // On Unix the mode must pass HasOnlyOwnerPermissions, and Windows skips this check.
            UnixFileMode mode = File.GetUnixFileMode(handle);
            if (!HasOnlyOwnerPermissions(path, mode))
            {
                throw new UnauthorizedAccessException(
                    "The vault key file must be a non-link 0400/0600 file directly under a trusted private credential directory.");
            }
        }
        // A file of 31 or 33 bytes fails here, before any byte is read.
        if (RandomAccess.GetLength(handle) != KeySize)
        {
            throw new CryptographicException("The vault key file has an invalid length.");
        }

        byte[] key = new byte[KeySize];
        try
        {
            int offset = 0;
            while (offset < key.Length)
            {
                // RandomAccess.Read may return fewer bytes than requested, so the loop advances
                // the offset until all 32 bytes arrive. A zero-byte read means the file ended
                // early.
                int read = RandomAccess.Read(handle, key.AsSpan(offset), offset);
                if (read == 0)
                {
                    throw new CryptographicException("The vault key file ended unexpectedly.");
                }
                offset += read;
            }

            // The file must still contain exactly one key after the read loop.
            if (RandomAccess.GetLength(handle) != KeySize)
            {
                throw new CryptographicException("The vault key file ended unexpectedly.");
            }
            return key;
        }
        catch
        {
            // Partial key bytes are zeroed before any exception leaves this method.
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }

    /// <summary>
    /// Accepts mode 0400 or 0600. Otherwise, on Linux only, it accepts mode 0440 for a file named
    /// vault.key or identity-vault.key that sits directly inside the directory named by
    /// CREDENTIALS_DIRECTORY, when that value is an absolute path and the directory is not a link.
    /// For example, with the variable set to /run/creds, /run/creds/vault.key at 0440 passes, while
    /// /run/creds/sub/vault.key fails the final path comparison.
    /// </summary>
    private static bool HasOnlyOwnerPermissions(string path, UnixFileMode mode)
    {
        bool ownerOnly = mode is OwnerRead or OwnerReadWrite;
        if (ownerOnly)
        {
            return true;
        }

        const string trustedDirectoryEnvironment = "CREDENTIALS_DIRECTORY";
        // The group exception applies only to exactly owner-read plus group-read; any write or
        // other bit returns false.
        if (!OperatingSystem.IsLinux() || mode is not (UnixFileMode.UserRead | UnixFileMode.GroupRead)
            || Environment.GetEnvironmentVariable(trustedDirectoryEnvironment) is not { } value
            || string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))
        {
            return false;
        }
        var directory = new DirectoryInfo(value);
        string fileName = Path.GetFileName(path);
        ownerOnly = directory.LinkTarget is null
            && (fileName == "vault.key" || fileName == "identity-vault.key");
        return ownerOnly && string.Equals(
            path, Path.Combine(directory.FullName, fileName), StringComparison.Ordinal);
    }

    /// <summary>
    /// Opens the file read-only and lets others read it but not open it for writing. A missing file
    /// or directory becomes a CryptographicException, so key problems surface under one exception
    /// type.
    /// </summary>
    private static SafeFileHandle OpenExistingKeyFile(string path)
    {
        try
        {
            return File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (IOException exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new CryptographicException("The configured vault key file does not exist.", exception);
        }
    }

    /// <summary>
    /// Ensures an empty database file exists before SQLite opens it. CreateNew fails if the path
    /// already exists, and that case is accepted only when the existing entry is not a link. The
    /// 0600 create mode therefore applies only to a file made here. Any other IOException
    /// propagates.
    /// </summary>
    private static void CreateOwnerOnlyFile(string path)
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.ReadWrite,
            Share = FileShare.ReadWrite,
        };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = OwnerReadWrite;
        }

        try
        {
            using var stream = new FileStream(path, options);
        }
        catch (IOException) when (File.Exists(path))
        {
            RejectLink(path);
        }
    }

    /// <summary>
    /// Owns the loaded SQLite library and one connection. Dispose closes the connection before
    /// freeing the library, because every bound function lives in that library.
    /// </summary>
    private sealed class Database : IDisposable
    {
        /// <summary>
        /// These values are SQLite's open flags. Without the create flag, open fails on a missing
        /// file. FullMutex makes the connection serialized, PrivateCache keeps it out of any shared
        /// cache, and NoFollow makes SQLite refuse a path that is a symbolic link.
        /// </summary>
        private const int ReadOnly = 0x0000_0001;
        private const int ReadWrite = 0x0000_0002;
        private const int FullMutex = 0x0001_0000;
        private const int PrivateCache = 0x0004_0000;
        private const int NoFollow = 0x0100_0000;
        private nint _library;
        private nint _handle;
        private readonly CloseFn _close;
        private readonly ExecuteFn _execute;
        private readonly FreeFn _free;
        private readonly PrepareFn _prepare;
        private readonly ChangesFn _changes;

        internal Database(string path, string libraryPath, bool writable)
        {
            // The library is loaded for each connection from the caller's path, and every function
            // below is resolved from this handle.
            _library = NativeLibrary.Load(libraryPath);
            try
            {
                var open = Export<OpenFn>("sqlite3_open_v2");
                _close = Export<CloseFn>("sqlite3_close_v2");
                _execute = Export<ExecuteFn>("sqlite3_exec");
                _free = Export<FreeFn>("sqlite3_free");
                _prepare = Export<PrepareFn>("sqlite3_prepare_v2");
                _changes = Export<ChangesFn>("sqlite3_changes");

                int flags = (writable ? ReadWrite : ReadOnly) | FullMutex | PrivateCache | NoFollow;
                using (var pathHandle = new HeapString(path))
                {
                    // SQLite can hand back a connection handle even when open fails. The catch
                    // then calls Dispose, which closes it because _handle is non-zero.
                    ValidateResult(open(pathHandle.Address, out _handle, flags, 0), "open the SQLite vault");
                    // Waits up to 5,000 ms on a locked database before reporting it as busy.
                    ValidateResult(Export<TimeoutFn>("sqlite3_busy_timeout")(_handle, 5000), "configure SQLite busy timeout");
                    // secure_delete makes SQLite overwrite freed content, so removed secret bytes
                    // are not left behind in free pages.
                    Execute("PRAGMA secure_delete = ON");
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Rows changed by the most recent INSERT, UPDATE or DELETE on this connection.
        /// </summary>
        internal int Changes => _changes(_handle);

        internal void Execute(string sql)
        {
            ValidateResult(ExecuteWithoutValidation(sql), "execute a SQLite vault command");
        }

        internal void Rollback()
        {
            _ = ExecuteWithoutValidation("ROLLBACK");
        }

        /// <summary>
        /// Runs SQL with no row callback. Any error message that SQLite allocates is released with
        /// sqlite3_free, and only the numeric result code is returned.
        /// </summary>
        private int ExecuteWithoutValidation(string sql)
        {
            using var sqlHandle = new HeapString(sql);
            nint error;
            int result = _execute(_handle, sqlHandle.Address, 0, 0, out error);
            if (error != 0)
            {
                _free(error);
            }
            return result;
        }

        /// <summary>
        /// Length -1 tells SQLite to read up to the NUL terminator that HeapString supplies. Empty
        /// or comment-only SQL succeeds without producing a statement, and that case is reported as
        /// InvalidDataException. The returned Statement owns the handle and finalizes it on
        /// Dispose.
        /// </summary>
        internal Statement Prepare(string sql)
        {
            var finalize = Export<FinalizeFn>("sqlite3_finalize");
            using var sqlHandle = new HeapString(sql);
            int result = _prepare(_handle, sqlHandle.Address, -1, out var statement, 0);
            if (result != 0 || statement == 0)
            {
                if (statement != 0)
                {
                    finalize(statement);
                }
                ValidateResult(result, "prepare a SQLite vault query");
                throw new InvalidDataException("SQLite returned no prepared statement.");
            }

            try
            {
                return new Statement(this, statement, finalize);
            }
            catch
            {
                finalize(statement);
                throw;
            }
        }

        /// <summary>
        /// Resolves a named export of the loaded library as a delegate; GetExport throws if the
        /// name is absent.
        /// </summary>
        internal T Export<T>(string name) where T : Delegate
        {
            nint address = NativeLibrary.GetExport(_library, name);
            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }

        /// <summary>
        /// Can run more than once and after a partly finished constructor, because each handle is
        /// released only while non-zero and is then reset.
        /// </summary>
        public void Dispose()
        {
            if (_handle != 0)
            {
                _close(_handle);
                _handle = 0;
            }
            if (_library != 0)
            {
                NativeLibrary.Free(_library);
                _library = 0;
            }
        }
    }

    /// <summary>
    /// Wraps one prepared statement. Its function delegates are resolved from the owning Database's
    /// library when it is constructed.
    /// </summary>
    private sealed class Statement : IDisposable
    {
        /// <summary>
        /// SQLite result codes for a produced row and for completion; the column type codes 1 and 4
        /// mean integer and blob.
        /// </summary>
        private const int Row = 100;
        private const int Done = 101;
        private const int IntegerType = 1;
        private const int BlobType = 4;
        private nint _handle;
        private readonly FinalizeFn _finalize;
        private readonly StepFn _step;
        private readonly BindBlobFn _bindBlob;
        private readonly ColumnNumberFn _columnType;
        private readonly ColumnInt64Fn _columnInt64;
        private readonly ColumnNumberFn _columnBytes;
        private readonly ColumnBlobFn _columnBlob;

        internal Statement(Database database, nint handle, FinalizeFn finalize)
        {
            _handle = handle;
            _finalize = finalize;
            _step = database.Export<StepFn>("sqlite3_step");
            _bindBlob = database.Export<BindBlobFn>("sqlite3_bind_blob");
            _columnType = database.Export<ColumnNumberFn>("sqlite3_column_type");
            _columnInt64 = database.Export<ColumnInt64Fn>("sqlite3_column_int64");
            _columnBytes = database.Export<ColumnNumberFn>("sqlite3_column_bytes");
            _columnBlob = database.Export<ColumnBlobFn>("sqlite3_column_blob");
        }

        /// <summary>
        /// The last argument, -1, makes SQLite copy the bytes during the call, so the array needs
        /// pinning only for the call itself.
        /// </summary>
        internal void Bind(int index, byte[] value)
        {
            var pin = GCHandle.Alloc(value, GCHandleType.Pinned);
            try
            {
                ValidateResult(_bindBlob(_handle, index, pin.AddrOfPinnedObject(), value.Length, -1),
                    "bind a SQLite vault blob");
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>
        /// Returns true for a row and false when the statement has finished. Any other code, such
        /// as a constraint or busy error, throws.
        /// </summary>
        internal bool Step()
        {
            int result = _step(_handle);
            if (result is Row or Done)
            {
                return result == Row;
            }
            throw new IOException($"SQLite vault statement execution failed with result {result}.");
        }

        internal long Integer(int column)
        {
            if (_columnType(_handle, column) != IntegerType)
            {
                throw new CryptographicException("The AEAD-wrapped SQLite vault format is invalid.");
            }
            return _columnInt64(_handle, column);
        }

        /// <summary>
        /// The column pointer is fetched before its byte count. The bytes are copied into a managed
        /// array because the pointer stays valid only until the statement steps again or is
        /// finalized. A zero-length blob gives a null pointer and is rejected.
        /// </summary>
        internal byte[] Blob(int column, int minimum, int maximum)
        {
            if (_columnType(_handle, column) != BlobType)
            {
                throw new CryptographicException("The AEAD-wrapped SQLite vault format is invalid.");
            }
            nint source = _columnBlob(_handle, column);
            int length = _columnBytes(_handle, column);
            if (source == 0 || length < minimum || length > maximum)
            {
                throw new CryptographicException("The AEAD-wrapped SQLite vault contains an invalid blob.");
            }
            byte[] result = new byte[length];
            Marshal.Copy(source, result, 0, length);
            return result;
        }

        public void Dispose()
        {
            if (_handle == 0)
            {
                return;
            }
            _finalize(_handle);
            _handle = 0;
        }
    }

    /// <summary>
    /// Unmanaged, NUL-terminated UTF-8 copy of a string for the SQLite calls, freed on Dispose.
    /// </summary>
    private sealed class HeapString : IDisposable
    {
        public HeapString(string value)
        {
            Address = Marshal.StringToCoTaskMemUTF8(value);
        }

        internal nint Address { get; private set; }

        public void Dispose()
        {
            Marshal.FreeCoTaskMem(Address);
            Address = 0;
        }
    }

    /// <summary>
    /// Every SQLite entry point uses the C calling convention, with handles and pointers passed as
    /// nint.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int BindBlobFn(nint statement, int index, nint blob, int length, nint destructor);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ChangesFn(nint database);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CloseFn(nint database);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ColumnBlobFn(nint statement, int column);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long ColumnInt64Fn(nint statement, int column);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ColumnNumberFn(nint statement, int column);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ExecuteFn(nint database, nint sql, nint callback, nint state, out nint error);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FinalizeFn(nint statement);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeFn(nint pointer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int OpenFn(nint path, out nint database, int flags, nint vfs);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int PrepareFn(nint database, nint sql, int length, out nint statement, nint tail);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int StepFn(nint statement);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int TimeoutFn(nint database, int milliseconds);

    /// <summary>
    /// Any SQLite result other than 0 (success) becomes an IOException that carries the code.
    /// </summary>
    private static void ValidateResult(int result, string operation)
    {
        if (result != 0)
        {
            throw new IOException($"Unable to {operation}; SQLite result is {result}.");
        }
    }
}
