using System.Runtime.InteropServices;

namespace BriviRa;

internal sealed class SqliteException(int errorCode) : IOException("SQLite operation failed.")
{
    /// <summary>
    /// Masks off the extended bits to get the primary code, so 517 (5 | 2&lt;&lt;8) gives 5; 5 and
    /// 6 are SQLite's BUSY and LOCKED codes.
    /// </summary>
    public bool IsBusy
    {
        get
        {
            int code = errorCode & 0xff;
            return code is 5 or 6;
        }
    }
}

internal sealed class Sqlite : IDisposable
{
    /// <summary>
    /// Row and Done are the sqlite3_step results; the rest are sqlite3_open_v2 flags combined in
    /// Open.
    /// </summary>
    private const int Row = 100, Done = 101, ReadWrite = 0x00002, Create = 0x00004, FullMutex = 0x00010000, NoFollow = 0x01000000;
    private readonly nint _database;
    private Sqlite(nint database) => _database = database;

    public static void Initialize(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("SQLite requires an absolute native library path.");
        nint library = NativeLibrary.Load(path);
        // The resolver answers only for Native.LibraryName; returning 0 for other names leaves
        // them to the default lookup.
        NativeLibrary.SetDllImportResolver(typeof(Sqlite).Assembly, (name, _, _) => name == Native.LibraryName ? library : 0);
        // SQLite encodes versions as major*1000000 + minor*1000 + patch, so 3037000 is 3.37.0. A
        // zero from threadsafe means the library was built without mutexes, which FullMutex needs.
        if (Native.sqlite3_libversion_number() < 3037000 || Native.sqlite3_threadsafe() == 0)
            throw new InvalidOperationException("SQLite 3.37+ with mutex support is required.");
    }

    public static Sqlite Open(string path, bool create)
    {
        // NoFollow makes open fail when the path is a symbolic link. Without create, a missing
        // database file is an error rather than a new file.
        int flags = ReadWrite | FullMutex | NoFollow | (create ? Create : 0);
        int result = Native.sqlite3_open_v2(path, out nint database, flags, 0);
        if (result != 0)
        {
            // SQLite can hand back a connection handle even when open fails, so it is closed
            // before the error is thrown.
            if (database != 0) Native.sqlite3_close_v2(database);
            Check(result);
        }

        var sqlite = new Sqlite(database);
        try
        {
            // Waits up to 1500 ms on a locked database before a call reports busy.
            Check(Native.sqlite3_busy_timeout(database, 1500));
            sqlite.Exec("PRAGMA foreign_keys=ON; PRAGMA trusted_schema=OFF; PRAGMA synchronous=FULL;");
            return sqlite;
        }
        catch
        {
            sqlite.Dispose();
            throw;
        }
    }

    public void Exec(string sql) => Check(Native.sqlite3_exec(_database, sql, 0, 0, 0));
    public Statement Prepare(string sql)
    {
        // Length -1 reads up to the terminator, and the unused tail means only the first statement
        // in the string is compiled.
        Check(Native.sqlite3_prepare_v2(_database, sql, -1, out nint statement, 0));
        return new Statement(statement);
    }

    /// <summary>
    /// Counts the rows changed by the most recent INSERT, UPDATE or DELETE on this connection.
    /// </summary>
    public int Changes => Native.sqlite3_changes(_database);
    public void Dispose() => Native.sqlite3_close_v2(_database);
    private static void Check(int result)
    {
        if (result != 0) throw new SqliteException(result);
    }

    internal sealed class Statement(nint handle) : IDisposable
    {
        /// <summary>
        /// Bind indices start at 1. The -1 destructor is SQLITE_TRANSIENT, so SQLite copies the
        /// text before the marshalled buffer is freed.
        /// </summary>
        public void Bind(int index, string value) => Check(Native.sqlite3_bind_text(handle, index, value, -1, -1));
        public void Bind(int index, long value) => Check(Native.sqlite3_bind_int64(handle, index, value));
        public long Integer(int index) => Native.sqlite3_column_int64(handle, index);
        public string Text(int index)
        {
            // Column indices start at 0. SQL NULL comes back as a null pointer and is rejected
            // here.
            nint value = Native.sqlite3_column_text(handle, index);
            if (value == 0) throw new InvalidDataException("Expected a SQLite text column.");
            // sqlite3_column_bytes is read after sqlite3_column_text so it gives the UTF-8 byte
            // length of that converted text.
            return Marshal.PtrToStringUTF8(value, Native.sqlite3_column_bytes(handle, index))!;
        }
        public bool Next()
        {
            int result = Native.sqlite3_step(handle);
            if (result is not (Row or Done)) Check(result);
            // Returns true while rows remain and false once the statement is done; any other code
            // throws.
            return result == Row;
        }
        /// <summary>
        /// Used for statements that must not return rows, such as INSERT or UPDATE.
        /// </summary>
        public void Execute() { if (Next()) throw new InvalidDataException("Unexpected SQLite result row."); }
        public void Dispose() => Native.sqlite3_finalize(handle);
    }

    private static class Native
    {
        public const string LibraryName = "brivira-sqlite-native";
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_libversion_number();
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_threadsafe();
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out nint database, int flags, nint vfs);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_close_v2(nint database);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_busy_timeout(nint database, int milliseconds);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_exec(nint database, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, nint callback, nint context, nint errorMessage);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_prepare_v2(nint database, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int length, out nint statement, nint tail);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_text(nint statement, int index, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int length, nint destructor);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_int64(nint statement, int index, long value);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_step(nint statement);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern long sqlite3_column_int64(nint statement, int index);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern nint sqlite3_column_text(nint statement, int index);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_column_bytes(nint statement, int index);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_finalize(nint statement);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_changes(nint database);
    }
}
