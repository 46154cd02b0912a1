/*
 * Wraps the SQLite C API through P/Invoke. LoadExactLibrary must run first so that every DllImport
 * in NativeMethods resolves to one explicitly loaded native library. After that, Open yields a
 * Database connection whose Prepare hands out Statement objects for binding, stepping and reading
 * columns. Any nonzero SQLite result becomes a DatabaseException through ThrowIfFailed, except the
 * row and done codes that Statement.Step interprets itself. Database and Statement each own a
 * native handle that only Dispose releases, so callers wrap both in using blocks.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BriviRa;

internal sealed class DatabaseException : IOException
{
    /// <summary>
    /// Raw SQLite result code, which may be an extended code carrying extra detail above the low
    /// byte.
    /// </summary>
    private int _result;

    public DatabaseException(int result)
    {
        _result = result;
    }

    /// <summary>
    /// Masking to the low byte keeps only the primary result code, so extended variants of SQLite's
    /// busy (5) and locked (6) codes match as well.
    /// </summary>
    public bool IsBusy => (_result & 255) is 5 or 6;
}

internal sealed class Database : IDisposable
{
    /// <summary>
    /// SQLite's step results for "a row is ready" and "the statement has finished"; Statement.Step
    /// treats any other step result as an error.
    /// </summary>
    private const int RowResult = 100;
    private const int DoneResult = 101;
    /// <summary>
    /// Combined in Open: read-write access, creation only when asked, serialized threading mode,
    /// and refusal to open a path that is a symbolic link.
    /// </summary>
    private const int OpenReadWrite = 0x00000002;
    private const int OpenCreate = 0x00000004;
    private const int OpenFullMutex = 0x00010000;
    private const int OpenNoFollow = 0x01000000;

    private readonly nint _handle;

    private Database(nint database)
    {
        _handle = database;
    }

    /// <summary>
    /// Loads the library from an absolute path and installs a resolver for this assembly, so
    /// imports named LibraryName bind to that exact handle and other names return 0, which leaves
    /// them to default probing. A resolver can be set only once per assembly, so a second call
    /// throws. The version and thread-safety checks then run against the loaded library, rejecting
    /// a build below the minimum version number or one compiled without thread safety.
    /// </summary>
    public static void LoadExactLibrary(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("The native library path must be fully qualified.");

        var library = NativeLibrary.Load(path);
        NativeLibrary.SetDllImportResolver(typeof(Database).Assembly, (name, assembly, _) =>
            string.Equals(name, NativeMethods.LibraryName, StringComparison.Ordinal) ? library : 0);

        if (NativeMethods.VersionNumber() < 3037000 || NativeMethods.Threadsafe() == 0)
            throw new InvalidOperationException("The vendored BriviRa SQLite dependency build is unavailable.");
    }

    public static Database Open(string path, bool create)
    {
        // Without OpenCreate, a missing file makes the open fail rather than producing an empty
        // database.
        var flags = OpenReadWrite | (create ? OpenCreate : 0) | OpenFullMutex | OpenNoFollow;
        var result = NativeMethods.Open(path, out var handle, flags, 0);
        if (result != 0)
        {
            // sqlite3_open_v2 can hand back a handle even when it fails, and that handle still has
            // to be closed before throwing.
            if (handle != 0)
                NativeMethods.Close(handle);
            ThrowIfFailed(result);
        }

        var database = new Database(handle);
        try
        {
            // A locked database is retried for up to 1500 ms before the call reports busy, which
            // DatabaseException.IsBusy detects. Foreign keys are enabled per connection, and the
            // ON DELETE CASCADE clause in LearningStore depends on that.
            ThrowIfFailed(NativeMethods.BusyTimeout(handle, 1500));
            database.Execute("PRAGMA foreign_keys = ON;");
            return database;
        }
        catch
        {
            // Setup failed after the handle was opened, so it is closed before rethrowing to avoid
            // leaking the connection.
            database.Dispose();
            throw;
        }
    }

    public void Execute(string sql)
    {
        // sqlite3_exec runs every statement in the string in turn, which lets callers pass several
        // semicolon-separated statements at once. No callback is given, so any result rows are
        // discarded.
        ThrowIfFailed(NativeMethods.Exec(_handle, sql, 0, 0, 0));
    }

    public Statement Prepare(string sql)
    {
        // A length of -1 makes SQLite read the SQL up to its terminator, and only the first
        // statement is compiled.
        ThrowIfFailed(NativeMethods.Prepare(_handle, sql, -1, out var statement, 0));
        return new Statement(statement);
    }

    /// <summary>
    /// Rows changed by the most recently completed INSERT, UPDATE or DELETE on this connection;
    /// ManualTrustStore reads it to learn whether its insert took effect.
    /// </summary>
    public int Changes => NativeMethods.Changes(_handle);

    public void Dispose()
    {
        // close_v2 defers the actual close until every statement on the connection has been
        // finalized.
        NativeMethods.Close(_handle);
    }

    private static void ThrowIfFailed(int result)
    {
        if (result != 0)
            throw new DatabaseException(result);
    }

    private static class NativeMethods
    {
        public const string LibraryName = "brivira-sqlite-native";

        [DllImport(LibraryName, EntryPoint = "sqlite3_libversion_number", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VersionNumber();

        [DllImport(LibraryName, EntryPoint = "sqlite3_threadsafe", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Threadsafe();

        [DllImport(LibraryName, EntryPoint = "sqlite3_open_v2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Open([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out nint database, int flags, nint vfs);

        [DllImport(LibraryName, EntryPoint = "sqlite3_close_v2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Close(nint database);

        [DllImport(LibraryName, EntryPoint = "sqlite3_busy_timeout", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BusyTimeout(nint database, int milliseconds);

        [DllImport(LibraryName, EntryPoint = "sqlite3_exec", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Exec(nint database, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, nint callback, nint argument, nint error);

        [DllImport(LibraryName, EntryPoint = "sqlite3_prepare_v2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Prepare(nint database, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int length, out nint statement, nint tail);

        [DllImport(LibraryName, EntryPoint = "sqlite3_bind_text", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindText(nint statement, int index, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int length, nint destructor);

        [DllImport(LibraryName, EntryPoint = "sqlite3_bind_int64", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindInteger(nint statement, int index, long value);

        [DllImport(LibraryName, EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Step(nint statement);

        [DllImport(LibraryName, EntryPoint = "sqlite3_column_int64", CallingConvention = CallingConvention.Cdecl)]
        public static extern long ColumnInteger(nint statement, int column);

        [DllImport(LibraryName, EntryPoint = "sqlite3_column_text", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint ColumnText(nint statement, int column);

        [DllImport(LibraryName, EntryPoint = "sqlite3_column_bytes", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ColumnBytes(nint statement, int column);

        [DllImport(LibraryName, EntryPoint = "sqlite3_finalize", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Finalize(nint statement);

        [DllImport(LibraryName, EntryPoint = "sqlite3_changes", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Changes(nint database);
    }

    internal sealed class Statement : IDisposable
    {
        private nint _statement;

        public Statement(nint statement)
        {
            _statement = statement;
        }

        public void BindText(int index, string value)
        {
            // The -1 length means "up to the terminator". The -1 destructor is SQLite's transient
            // marker, so SQLite copies the marshalled UTF-8 buffer, which is freed once the call
            // returns.
            ThrowIfFailed(NativeMethods.BindText(_statement, index, value, -1, -1));
        }

        public void BindInteger(int index, long value)
        {
            ThrowIfFailed(NativeMethods.BindInteger(_statement, index, value));
        }

        public long ReadInteger(int column)
        {
            return NativeMethods.ColumnInteger(_statement, column);
        }

        /// <summary>
        /// column_text is called before column_bytes so that the byte count describes the UTF-8
        /// text just fetched. A SQL NULL yields a null pointer and throws InvalidDataException
        /// instead of returning null.
        /// </summary>
        public string ReadText(int column)
        {
            var value = NativeMethods.ColumnText(_statement, column);
            if (value == 0)
                throw new InvalidDataException("The credential store returned invalid text.");
            return Marshal.PtrToStringUTF8(value, NativeMethods.ColumnBytes(_statement, column))!;
        }

        /// <summary>
        /// Returns true while a row is available and false once done. Any other code throws,
        /// including busy once the timeout has run out.
        /// </summary>
        public bool Step()
        {
            var result = NativeMethods.Step(_statement);
            if (result is not (RowResult or DoneResult))
                ThrowIfFailed(result);
            return result == RowResult;
        }

        /// <summary>
        /// For statements that must produce no rows; a returned row is treated as invalid data.
        /// </summary>
        public void Execute()
        {
            if (Step())
                throw new InvalidDataException("The database statement unexpectedly returned rows.");
        }

        public void Dispose()
        {
            // Releases the prepared statement; its result code is ignored.
            NativeMethods.Finalize(_statement);
        }
    }
}
