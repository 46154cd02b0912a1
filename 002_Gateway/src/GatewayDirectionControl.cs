/*
 * Keeps two switches, incoming and outgoing, and stores them in direction-control.json under the
 * state directory, so a restart restores them. Each switch is on only while a
 * CancellationTokenSource is held for it. Connections link their own token to the current source,
 * so turning a direction off cancels every linked connection, and new links return null until it
 * is turned on again. BuildControlApp serves a Unix-socket HTTP API that reads and changes the
 * switches, and RequestAsync is the client for that API. All reads and swaps of the two sources
 * happen under stateLock, and after Dispose every call throws.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Strings;

/// <summary>Separately controlled direct incoming and outgoing negotiations.</summary>
internal sealed class GatewayDirectionControl : IDisposable
{
    const string DirectionsPath = "/control/v1/directions";
    /// <summary>
    /// These strict settings make duplicate or unknown properties and missing constructor
    /// parameters fail to deserialize, and Read turns that failure into InvalidDataException.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Upper limit for the state file. Read allocates one extra byte so it can tell when a file is
    /// larger than this limit.
    /// </summary>
    const int MaximumFileBytes = 1024;
    const UnixFileMode PrivateDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    const UnixFileMode FilePermissions = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    readonly string file;
    readonly object stateLock = new();
    /// <summary>
    /// A null value means the direction is disabled. A non-null value is the current generation,
    /// and a new one is created each time the direction is enabled.
    /// </summary>
    CancellationTokenSource incoming;
    CancellationTokenSource outgoing;
    bool disposed;

    public GatewayDirectionControl(string stateDirectory)
    {
        if (!Path.IsPathFullyQualified(stateDirectory))
            throw new ArgumentException("The Gateway state directory must be absolute.", nameof(stateDirectory));
        var directory = new DirectoryInfo(stateDirectory);
        // Masking both flags accepts only a plain directory. A symlinked directory carries
        // ReparsePoint and is rejected.
        if ((directory.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
            throw new InvalidDataException("The Gateway state directory must be a normal directory.");
        // Group or other write bits would let other users replace the state file.
        if (!OperatingSystem.IsWindows() &&
            (File.GetUnixFileMode(directory.FullName) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) != 0)
            throw new InvalidDataException("The Gateway state directory must not be group or world writable.");
        file = Path.Combine(directory.FullName, "direction-control.json");
        // When no file exists, Read returns both directions enabled, so a new state directory
        // starts with both on.
        var state = Read();
        incoming = state.Incoming ? new CancellationTokenSource() : null;
        outgoing = state.Outgoing ? new CancellationTokenSource() : null;
    }

    /// <summary>Links a connection token to its current direction generation.</summary>
    public CancellationTokenSource CreateIncomingLink(CancellationToken token) => Link(true, token);

    /// <summary>Links a connection token to its current direction generation.</summary>
    public CancellationTokenSource CreateOutgoingLink(CancellationToken token) => Link(false, token);

    /// <summary>Returns the control endpoint path beside a Gateway socket.</summary>
    public static string ResolveSocketPath(string socket)
    {
        if (!Path.IsPathFullyQualified(socket) || Path.EndsInDirectorySeparator(socket))
            throw new ArgumentException(StringTable.Text27(), StringTable.Text28());
        // The result is the socket's parent directory with two more path segments from the string
        // table added to it.
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(socket))!,
            StringTable.Text29(), StringTable.Text30());
    }

    /// <summary>Creates the Unix-domain Gateway control API.</summary>
    public WebApplication BuildControlApp(string socket)
    {
        if (!Path.IsPathFullyQualified(socket) || Path.EndsInDirectorySeparator(socket))
            throw new ArgumentException(StringTable.Text31(), StringTable.Text20());
        var path = Path.GetFullPath(socket);
        if (!OperatingSystem.IsWindows())
        {
            // The mode applies only when the directory is created. An existing directory keeps its
            // own mode, so the exact check against 0700 follows.
            var parent = Directory.CreateDirectory(Path.GetDirectoryName(path)!, PrivateDirectory);
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0 ||
                File.GetUnixFileMode(parent.FullName) != PrivateDirectory)
                throw new InvalidDataException(
                    "The Gateway control endpoint parent must be private and not a reparse point.");
        }

        var builder = GatewayControlHost.CreateBuilder(path);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapGet(DirectionsPath, (HttpContext context) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            // The lock gives a snapshot that agrees with any concurrent SetAsync or Dispose.
            lock (stateLock)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                return Results.Json(Snapshot());
            }
        });
        app.MapPut(DirectionsPath + "/{direction}", async (string direction, DirectionCommand change,
            HttpContext context) =>
        {
            // Only the two direction names are accepted. A command with a null Enabled gets 400
            // before any state changes.
            if (direction is not ("incoming" or "outgoing") || change.Enabled is not { } enabled)
                return Results.BadRequest();
            context.Response.Headers.CacheControl = "no-store";
            var state = await SetAsync(direction == "incoming", enabled);
            return Results.Json(state);
        });
        return app;
    }

    /// <summary>Calls a direction control endpoint on a Gateway control socket.</summary>
    public static async Task<string> RequestAsync(string path, string direction, string action)
    {
        if (!Path.IsPathFullyQualified(path) ||
            Path.EndsInDirectorySeparator(path))
            throw new ArgumentException("The Gateway direction control socket path must be absolute.", nameof(path));
        // The allowed pairs are ("status", null) and incoming or outgoing with on or off. For
        // example, ("incoming", "on") sends a PUT whose body has Enabled true.
        if (!(direction == "status" && action is null) &&
            (direction is not ("incoming" or "outgoing") ||
            action is not ("on" or "off")))
            throw new ArgumentException("Use status, incoming on|off, or outgoing on|off.");
        using var client = GatewayControlHost.CreateHttpClient(path);
        using var response = direction == "status"
            ? await client.GetAsync(DirectionsPath)
            : await client.PutAsJsonAsync(DirectionsPath + "/" + direction,
                new DirectionCommand(action == "on"));
        // A non-success status throws. Otherwise the caller gets the raw JSON state text.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    CancellationTokenSource Link(bool incoming, CancellationToken token)
    {
        lock (stateLock)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var direction = incoming ? this.incoming : outgoing;
            // Returns null when the direction is disabled. The linked source cancels when either
            // the connection token or the generation is cancelled, and the caller owns it and must
            // dispose it.
            return direction is { } ? CancellationTokenSource.CreateLinkedTokenSource(token, direction.Token) : null;
        }
    }

    async Task<DirectionState> SetAsync(bool incoming, bool enabled)
    {
        CancellationTokenSource cancel;
        Task cancelling;
        DirectionState state;
        lock (stateLock)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var direction = incoming ? this.incoming : outgoing;
            state = Snapshot();
            // If the direction is already in the requested state, this returns the snapshot
            // without writing the file.
            if ((direction is not null) == enabled) return state;
            state = incoming ? state with { Incoming = enabled } : state with { Outgoing = enabled };
            var replacement = enabled ? new CancellationTokenSource() : null;
            // The file is written before the in-memory source is swapped. If the write fails,
            // memory stays unchanged and the unused new source is disposed.
            try { Write(state); }
            catch { replacement?.Dispose(); throw; }
            if (incoming) this.incoming = replacement;
            else outgoing = replacement;
            cancel = direction;
            // Cancellation starts inside the lock, so no link can reach the old source after the
            // swap. It is awaited outside the lock.
            cancelling = direction?.CancelAsync() ?? Task.CompletedTask;
        }

        try
        {
            await cancelling;
        }
        finally
        {
            // The old source is disposed only after its cancellation has finished.
            cancel?.Dispose();
        }
        return state;
    }

    DirectionState Snapshot() => new(incoming is not null, outgoing is not null);

    DirectionState Read()
    {
        try
        {
            CheckRegularFile();
            // FileShare.Delete lets a concurrent rename replace the file while it is being read.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            Span<byte> bytes = stackalloc byte[MaximumFileBytes + 1];
            var count = stream.ReadAtLeast(bytes, bytes.Length, false);
            // A count of 0 means the file is empty, and a count of 1025 means it is larger than
            // 1024 bytes.
            if (count <= 0 || count > MaximumFileBytes) throw new InvalidDataException("The direction control file has invalid size.");
            return JsonSerializer.Deserialize<DirectionState>(bytes[..count], JsonOptions) ??
                throw new InvalidDataException("The direction control file is invalid.");
        }
        catch (FileNotFoundException) { return new(true, true); }
        catch (JsonException exception) { throw new InvalidDataException("The direction control file is invalid.", exception); }
    }

    void Write(DirectionState state)
    {
        // A missing file is acceptable on the first write. A file that exists but is not regular
        // or not private stops the write.
        try { CheckRegularFile(); }
        catch (FileNotFoundException) { }
        // The unique temporary name sits beside the target, so the move is a rename within the
        // same directory.
        var temporary = file + ".tmp-" + Guid.NewGuid().ToString("n") + ".new";
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        // The temporary file is created with mode 0600, so it passes CheckRegularFile on the next
        // read.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = FilePermissions;
        var pending = false;
        try
        {
            using (var stream = new FileStream(temporary, options))
            {
                pending = true;
                JsonSerializer.Serialize(stream, state, JsonOptions);
                // Flushing to disk before the rename means the replaced file holds complete
                // contents.
                stream.Flush(true);
            }
            File.Move(temporary, file, true);
            pending = false;
        }
        finally
        {
            // pending is true only when the temporary file was created but not moved. Errors
            // during cleanup are ignored so that the first exception is the one that propagates.
            if (pending)
            {
                try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    void CheckRegularFile()
    {
        var info = new FileInfo(file);
        // LinkTarget is non-null for symbolic links.
        if (info.LinkTarget is not null ||
            (File.GetAttributes(file) & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException("The direction control file must be a normal regular file.");
        // The mode must be exactly 0600. Any extra bit fails the check.
        if (!OperatingSystem.IsWindows() && File.GetUnixFileMode(file) != FilePermissions)
            throw new InvalidDataException("The direction control file must be private.");
    }

    /// <summary>Stops accepting new transactions and cancels active negotiations.</summary>
    public void Dispose()
    {
        // Both sources are taken out under the lock and cancelled outside it. The finally block
        // makes sure outgoing is still cancelled and disposed even when cancelling incoming
        // throws.
        CancellationTokenSource incoming, outgoing;
        lock (stateLock)
        {
            if (disposed) return;
            disposed = true;
            incoming = this.incoming;
            outgoing = this.outgoing;
            this.incoming = this.outgoing = null;
        }
        try { using (incoming) incoming?.Cancel(); }
        finally { using (outgoing) outgoing?.Cancel(); }
    }

    /// <summary>
    /// This record is both the persisted file shape and the JSON response body.
    /// </summary>
    sealed record DirectionState(bool Incoming, bool Outgoing);
    /// <summary>
    /// Enabled is nullable so that a request without a value can be detected and rejected.
    /// </summary>
    sealed record DirectionCommand(bool? Enabled);
}
