/*
 * Coordinates first-time setup across two directories by keeping a small JSON record in each: the
 * host record names the data directory and carries a phase, and the data record repeats the
 * installation identity with its own phase. Setup moves through Preparing, then Configuring, then
 * Installed. PrepareNew, ResumeSetup and CompleteSetup run under an exclusive lock file in the
 * host directory. They write each record to a flushed temporary file that is then moved into
 * place, always data before host. GetStartupStatus, GetConfiguringInstallationId and OpenExisting
 * only read and classify. Detected problems are raised as InstallationStateException carrying an
 * InstallationFailure code.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriviRa.Installation;

/// <summary>
/// Guards first-time setup with a host-scoped record and a data-scoped record.
/// The host record names the data directory. The data record stores the installation
/// identity and phase, and incomplete record sets are rejected after reopening.
/// </summary>
public sealed class InstallationGate
{
    /// <summary>Host-scoped installation record.</summary>
    public const string HostRecordFileName = "installation.json";

    /// <summary>Data-scoped installation record.</summary>
    public const string DataRecordFileName = "installation-state.json";

    /// <summary>
    /// Held open with no sharing for the duration of each mutating call, so a second holder is
    /// reported as OperationBusy.
    /// </summary>
    private const string LockFileName = "installation.lock";
    /// <summary>
    /// Both records must carry this version, and any other value makes the record invalid when
    /// read.
    /// </summary>
    private const int RecordVersion = 1;
    /// <summary>
    /// Limit for a record on disk and for a serialized record. ReadJson reads one byte beyond it to
    /// detect an oversized file.
    /// </summary>
    private const int MaxRecordBytes = 8 * 1024;
    /// <summary>
    /// Names such as Data and data differ only in case, so they are the same root on Windows but
    /// different roots elsewhere.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// Strict reading: unknown or duplicate properties, a missing constructor parameter, a null
    /// where non-null is declared, nesting beyond four levels or a phase outside the converter's
    /// three strings all raise JsonException, which ReadJson reports as a malformed record.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4,
        Converters = { new PhaseConverter() }
    };
    /// <summary>
    /// Normalized, fully qualified roots with no trailing separator. The record paths are built
    /// from them, so entries enumerated from the data root compare equal to _dataRecordPath.
    /// </summary>
    private readonly string _hostDirectory;
    private readonly string _dataDirectory;
    private readonly string _hostRecordPath;
    private readonly string _dataRecordPath;

    public InstallationGate(string hostDirectory, string dataDirectory)
    {
        // Normalizing before the overlap check makes differently written forms of the same root
        // compare as equal.
        _hostDirectory = NormalizeRoot(hostDirectory);
        _dataDirectory = NormalizeRoot(dataDirectory);
        // Each root may neither equal nor sit inside the other. For host /srv/bp, data
        // /srv/bp/data is refused because it starts with /srv/bp/, while /srv/bpdata is accepted.
        // Only path strings are checked here, and the disk is first touched by the public methods.
        if (Contains(_hostDirectory, _dataDirectory) || Contains(_dataDirectory, _hostDirectory))
            throw new InstallationStateException(
                InstallationFailure.InvalidLayout,
                "Host and data recovery records must be independent.");
        _hostRecordPath = Path.Combine(_hostDirectory, HostRecordFileName);
        _dataRecordPath = Path.Combine(_dataDirectory, DataRecordFileName);
    }

    /// <summary>Creates a new setup context in an untouched data directory.</summary>
    public Guid PrepareNew()
    {
        using FileStream _ = LockPair();
        // An existing host record in any phase blocks a fresh start, including an unfinished
        // Preparing one, which ResumeSetup continues instead.
        if (ReadHostCore(throwWhenMissing: false) is not null)
            throw new InstallationStateException(
                InstallationFailure.HostRecordAlreadyExists,
                "This deployment is already installed or configuring.");
        // Checked before anything is written, so a refused call leaves both directories unchanged.
        EnsureUntouchedData();
        // The host record is written first, as Preparing with a new identity. With replace: false,
        // an existing host file makes the move fail as StorageAccessFailed.
        var record = new HostRecord(RecordVersion, Guid.NewGuid(), _dataDirectory,
            InstallationPhase.Preparing);
        CreateOrReplaceJson(_hostRecordPath, record, replace: false);
        // PublishHost then creates the data record and promotes the host record to Configuring. A
        // stop in between leaves a Preparing host record that ResumeSetup picks up.
        return PublishHost(record);
    }

    /// <summary>Resumes the current setup context or publishes the prepared one.</summary>
    public Guid ResumeSetup()
    {
        using FileStream _ = LockPair();
        // ReadHostScope refuses a missing record, a record naming another data directory, and an
        // Installed host record (AlreadyReady).
        var host = ReadHostScope();
        // A Preparing host means promotion never happened. PublishHost reuses a matching
        // Configuring data record or writes one if the data root is still empty.
        if (host.Phase == InstallationPhase.Preparing)
            return PublishHost(host);
        // Host Configuring with data Installed is what an interrupted CompleteSetup leaves behind.
        // Resuming is refused, and CompleteSetup must be called again to finish.
        if (RequireDataForHost(host).Phase == InstallationPhase.Installed)
            throw new InstallationStateException(
                InstallationFailure.SetupIncomplete,
                "Existing installed data must be opened, not resumed as setup.");
        // When host and data are both Configuring, nothing is written and the existing identity is
        // returned.
        return host.InstallationId;
    }

    /// <summary>Marks installation complete after the caller validates final data.</summary>
    public Guid CompleteSetup(Action<string> validateState)
    {
        if (validateState is null) throw new ArgumentNullException(nameof(validateState));
        // The single-argument validator is adapted to the two-argument form and ignores the
        // identity.
        return CompleteSetup((directory, _) => validateState(directory));
    }

    /// <summary>Marks installation complete after validating the expected identity.</summary>
    public Guid CompleteSetup(Action<string, Guid> validateState)
        => CompleteSetup(validateState, beforeReady: null);

    /// <summary>
    /// Requires host Configuring and a matching data record, runs the validator under the lock,
    /// then writes data Installed before host Installed. If the process stops after the data write,
    /// a repeat call passes the same checks, skips the data write and finishes the host record. An
    /// exception from beforeReady propagates and leaves the host record Configuring.
    /// </summary>
    public Guid CompleteSetup(Action<string, Guid> validateState, Action<Guid>? beforeReady)
    {
        if (validateState is null) throw new ArgumentNullException(nameof(validateState));
        using FileStream _ = LockPair();
        var host = ReadHostScope();
        // ReadHostScope has already refused Installed, and this additionally refuses a Preparing
        // host as SetupIncomplete.
        RequirePhase(host.Phase, InstallationPhase.Configuring);
        var data = RequireDataForHost(host);
        // Validation runs before any write, so a validator failure leaves both records as they
        // were.
        ValidateExactState(host.InstallationId, validateState);
        // The data record may already be Installed from an interrupted earlier completion, and it
        // is not rewritten then.
        if (data.Phase != InstallationPhase.Installed)
            CreateOrReplaceJson(_dataRecordPath, data with { Phase = InstallationPhase.Installed }, replace: true);
        // Runs after the data record says Installed, while the host record still says Configuring
        // and the lock is still held.
        beforeReady?.Invoke(host.InstallationId);
        // The host record is the last write, so a host marked Installed implies the data record
        // was marked first.
        CreateOrReplaceJson(_hostRecordPath, host with { Phase = InstallationPhase.Installed }, replace: true);
        return host.InstallationId;
    }

    /// <summary>
    /// Classifies cold startup without promoting or mutating an interrupted setup.
    /// When the host record is absent, the data root must remain untouched.
    /// </summary>
    public InstallationStartupStatus GetStartupStatus(Action<string> validateState)
    {
        if (validateState is null) throw new ArgumentNullException(nameof(validateState));
        return GetStartupStatus((directory, _) => validateState(directory));
    }

    /// <summary>Classifies cold startup with the expected installed identity.</summary>
    public InstallationStartupStatus GetStartupStatus(Action<string, Guid> validateState)
    {
        if (validateState is null) throw new ArgumentNullException(nameof(validateState));
        // Only InstallationStateException becomes RecoveryRequired, while cancellation and other
        // exceptions propagate. No lock is taken and nothing is written here.
        try
        {
            // Directories are checked but never created, and a missing one is reported as
            // StorageAccessFailed.
            EnsureDirectory(_hostDirectory);
            var host = ReadHostCore(throwWhenMissing: false);
            EnsureDirectory(_dataDirectory);
            if (host is null)
            {
                // Without a host record the data directory must be empty, otherwise startup is
                // RecoveryRequired with StorageNotEmpty.
                EnsureUntouchedData();
                return new InstallationStartupStatus(InstallationStartupMode.SetupRequired);
            }
            // An Installed host counts as Ready only if the data record has the same identity, is
            // also Installed and the validator accepts the data root. Any of these failing yields
            // RecoveryRequired with its code.
            if (host.Phase == InstallationPhase.Installed)
            {
                ValidateFinalRoot(host, validateState);
                return new InstallationStartupStatus(InstallationStartupMode.Ready);
            }
            // For a Preparing host, an absent data record requires an empty data root, and a
            // present one must be Configuring and the only entry. A Configuring host only needs a
            // matching data record in either phase, so host Configuring with data Installed is
            // reported as SetupInProgress.
            if (host.Phase == InstallationPhase.Preparing)
                _ = ReadDataClaim(host);
            else
                _ = RequireDataForHost(host);
            return new InstallationStartupStatus(InstallationStartupMode.SetupInProgress);
        }
        catch (InstallationStateException exception)
        {
            return new InstallationStartupStatus(InstallationStartupMode.RecoveryRequired, exception.Code);
        }
    }

    /// <summary>
    /// Returns the setup identity for first-stage protection. A final installation
    /// is intentionally not represented by an ID in the setup-only flow.
    /// </summary>
    public Guid GetConfiguringInstallationId()
    {
        EnsureDirectory(_hostDirectory);
        EnsureDirectory(_dataDirectory);
        // The null-forgiving operator holds because throwWhenMissing: true turns absence into
        // MissingHostRecord. Like GetStartupStatus, this path takes no lock.
        var host = ReadHostCore(throwWhenMissing: true)!;
        RequirePhase(host.Phase, InstallationPhase.Configuring);
        // Data already made Installed by an interrupted completion fails here with SetupIncomplete.
        RequirePhase(RequireDataForHost(host).Phase, InstallationPhase.Configuring);
        return host.InstallationId;
    }

    /// <summary>Opens a completed root and validates exact journal identity.</summary>
    public Guid OpenExisting(Action<string> validateState)
    {
        if (validateState is null) throw new ArgumentNullException(nameof(validateState));
        return OpenExisting((directory, _) => validateState(directory));
    }

    /// <summary>Opens a completed root and validates the same identity in both scopes.</summary>
    public Guid OpenExisting(Action<string, Guid> validateState)
    {
        if (validateState is null) throw new ArgumentNullException(nameof(validateState));
        EnsureDirectory(_hostDirectory);
        var host = ReadHostCore(throwWhenMissing: true)!;
        // The host phase is checked before the data root is inspected, so a host still Configuring
        // reports SetupIncomplete even when the data directory is missing.
        RequirePhase(host.Phase, InstallationPhase.Installed);
        EnsureDirectory(_dataDirectory);
        ValidateFinalRoot(host, validateState);
        return host.InstallationId;
    }

    /// <summary>
    /// Shared by GetStartupStatus and OpenExisting. The data record must match and be Installed
    /// before the caller's validator sees the data root.
    /// </summary>
    private void ValidateFinalRoot(HostRecord host, Action<string, Guid> validateState)
    {
        RequirePhase(RequireDataForHost(host).Phase, InstallationPhase.Installed);
        ValidateExactState(host.InstallationId, validateState);
    }

    private HostRecord ReadHostScope()
    {
        var host = ReadHostCore(throwWhenMissing: true)!;
        // The stored path is compared as written. PrepareNew stores the normalized root, so the
        // two match when the gate is built with the same roots.
        if (!string.Equals(host.DataDirectory, _dataDirectory, PathComparison))
            throw new InstallationStateException(
                InstallationFailure.StorageMismatch,
                "Host record names a different data directory.");
        if (host.Phase == InstallationPhase.Installed)
            throw new InstallationStateException(
                InstallationFailure.AlreadyReady,
                "Completed installation cannot resume setup.");
        return host;
    }

    /// <summary>
    /// Promotes a Preparing host record to Configuring, creating the data record first when it is
    /// absent. Both callers hold the lock.
    /// </summary>
    private Guid PublishHost(HostRecord host)
    {
        // Null means no data record and an empty data root. A present record must match, be
        // Configuring and be the only entry.
        if (ReadDataClaim(host) is null)
        {
            CreateOrReplaceJson(_dataRecordPath,
                new DataRecord(RecordVersion, host.InstallationId, InstallationPhase.Configuring),
                replace: false);
            // Reads back the record just written through the same checks before the host record is
            // promoted.
            _ = ReadDataClaim(host, throwWhenMissing: true);
        }
        // replace: true overwrites the Preparing host record written earlier.
        CreateOrReplaceJson(_hostRecordPath, host with { Phase = InstallationPhase.Configuring }, replace: true);
        return host.InstallationId;
    }

    /// <summary>
    /// Because the data record must be the only entry, any other file or directory in the data root
    /// raises StorageNotEmpty. That includes a leftover temporary record file, whose name begins
    /// with the record name.
    /// </summary>
    private DataRecord? ReadDataClaim(HostRecord host, bool throwWhenMissing = false)
    {
        var data = ReadDataCore(throwWhenMissing);
        if (data is null)
        {
            EnsureUntouchedData();
            return null;
        }
        RequireSameInstallation(host, data);
        RequirePhase(data.Phase, InstallationPhase.Configuring);
        // Passing the record's own path excludes exactly that entry from the emptiness check.
        if (DataTreeHasProtectedContent(_dataRecordPath))
            throw new InstallationStateException(
                InstallationFailure.StorageNotEmpty,
                "Protected data exists beside the setup record.");
        return data;
    }

    private HostRecord? ReadHostCore(bool throwWhenMissing)
    {
        var host = ReadJson<HostRecord>(_hostRecordPath, throwWhenMissing,
            InstallationFailure.MissingHostRecord, InstallationFailure.InvalidHostRecord,
            "Host installation record");
        // Beyond the JSON shape, a host record must have version 1, an identity other than
        // Guid.Empty and a fully qualified data path.
        if (host is not null &&
            (host.Version != RecordVersion || host.InstallationId == Guid.Empty ||
                !Path.IsPathFullyQualified(host.DataDirectory)))
            throw new InstallationStateException(
                InstallationFailure.InvalidHostRecord,
                "Host installation record is invalid.");
        return host;
    }

    private DataRecord? ReadDataCore(bool throwWhenMissing)
    {
        var data = ReadJson<DataRecord>(_dataRecordPath, throwWhenMissing,
            InstallationFailure.MissingDataRecord, InstallationFailure.InvalidDataRecord,
            "Data installation record");
        // Preparing is never valid in the data record, because only the host record passes through
        // it.
        if (data is not null &&
            (data.Version != RecordVersion || data.InstallationId == Guid.Empty ||
                data.Phase is not (InstallationPhase.Configuring or InstallationPhase.Installed)))
            throw new InstallationStateException(
                InstallationFailure.InvalidDataRecord,
                "Data installation record is invalid.");
        return data;
    }

    /// <summary>
    /// Unlike ReadDataClaim, this accepts Configuring or Installed and ignores the rest of the data
    /// root. Callers check the phase themselves where it matters.
    /// </summary>
    private DataRecord RequireDataForHost(HostRecord host)
    {
        var data = ReadDataCore(throwWhenMissing: true)!;
        RequireSameInstallation(host, data);
        return data;
    }

    private static void RequireSameInstallation(HostRecord host, DataRecord data)
    {
        if (host.InstallationId != data.InstallationId)
            throw new InstallationStateException(
                InstallationFailure.StorageMismatch,
                "Host and data records belong to different installations.");
    }

    /// <summary>
    /// Every phase mismatch, in either scope, maps to SetupIncomplete.
    /// </summary>
    private static void RequirePhase(InstallationPhase actual, InstallationPhase expected)
    {
        if (actual != expected)
            throw new InstallationStateException(
                InstallationFailure.SetupIncomplete,
                "Installation is in an unexpected phase.");
    }

    private void ValidateExactState(Guid installationId, Action<string, Guid> validateState)
    {
        try
        {
            // The validator receives the normalized data root and the identity both records agree
            // on.
            validateState(_dataDirectory, installationId);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // Any validator failure except cancellation and out-of-memory is reported as
            // StateValidationFailed, and the original exception is not attached.
            throw new InstallationStateException(
                InstallationFailure.StateValidationFailed,
                "Import state does not match the installation identity.");
        }
    }

    /// <summary>Takes the exclusive installation lock in the host directory.</summary>
    private FileStream LockPair()
    {
        // Both roots must already exist as plain directories, because the lock never creates them.
        EnsureDirectory(_hostDirectory);
        EnsureDirectory(_dataDirectory);
        var lockPath = Path.Combine(_hostDirectory, LockFileName);
        // A directory or reparse point at the lock path is refused as InvalidLayout. The boolean
        // is discarded because OpenOrCreate handles an absent file.
        _ = EnsureFileIfExists(lockPath, InstallationFailure.InvalidLayout, "Installation lock");
        // FileShare.None means that while one caller holds the returned stream, another open of
        // the same lock file fails with a sharing error. The file stays on disk after disposal.
        try { return OpenEntryFile(lockPath, FileMode.OpenOrCreate); }
        catch (IOException exception)
            when ((exception.HResult & 0xFFFF) is 11 or 32 or 33 or 35)
        {
            // Only these low-word HResult codes count as a busy root, and every other I/O or
            // access failure falls through to StorageAccessFailed.
            throw new InstallationStateException(
                InstallationFailure.OperationBusy,
                "Installation root is already in use.");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new InstallationStateException(
                InstallationFailure.StorageAccessFailed,
                "Installation lock cannot be opened.");
        }
    }

    /// <summary>The data directory must hold no entries without its installation record.</summary>
    private void EnsureUntouchedData()
    {
        if (DataTreeHasProtectedContent())
            throw new InstallationStateException(
                InstallationFailure.StorageNotEmpty,
                "Protected data exists without its installation manifest.");
    }

    /// <summary>
    /// Looks only at the top level of the data root. With allowedEntry null every entry counts,
    /// because no enumerated path equals null.
    /// </summary>
    private bool DataTreeHasProtectedContent(string? allowedEntry = null)
    {
        try
        {
            // If data root /srv/data holds only installation-state.json, that entry equals
            // _dataRecordPath and the result is false. One more file makes it true.
            return Directory.EnumerateFileSystemEntries(_dataDirectory).Any(
                entry => !string.Equals(entry, allowedEntry, PathComparison));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new InstallationStateException(
                InstallationFailure.StorageAccessFailed,
                "Protected data cannot be inspected.");
        }
    }

    /// <summary>
    /// Returns null only when the file is absent and throwWhenMissing is false. Other problems
    /// become the invalid code or StorageAccessFailed.
    /// </summary>
    private static T? ReadJson<T>(string path, bool throwWhenMissing,
        InstallationFailure missing, InstallationFailure invalid, string label) where T : class
    {
        if (!EnsureFileIfExists(path, invalid, label))
        {
            if (throwWhenMissing)
                throw new InstallationStateException(missing, label + " is missing.");
            return null;
        }
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // One byte more than the limit is requested. An 8192-byte record gives length 8192 and
            // is parsed, a larger one gives 8193 and is refused, and an empty file is refused too.
            Span<byte> buffer = stackalloc byte[MaxRecordBytes + 1];
            // throwOnEndOfStream: false lets a short file report its real length instead of
            // throwing.
            int length = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            if (length == 0 || length > MaxRecordBytes)
                throw new InstallationStateException(invalid, label + " is invalid.");
            var value = JsonSerializer.Deserialize<T>(buffer[..length], Json);
            // A JSON literal null deserializes to null and is refused here.
            return value ?? throw new InstallationStateException(invalid, label + " is null.");
        }
        catch (JsonException)
        {
            throw new InstallationStateException(invalid, label + " is malformed.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InstallationStateException(
                InstallationFailure.StorageAccessFailed, label + " cannot be read.");
        }
    }

    /// <summary>
    /// Writes a uniquely named temporary file beside the target, flushes it to disk, then moves it
    /// over the target, so the target is never written in place.
    /// </summary>
    private static void CreateOrReplaceJson<T>(string path, T value, bool replace)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        if (bytes.Length > MaxRecordBytes)
            throw new InstallationStateException(InstallationFailure.InvalidLayout,
                "Installation record is unexpectedly large.");
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        // pending turns true only after CreateNew has produced the temporary file, so cleanup
        // never deletes a file this call did not create. It turns false once the move has consumed
        // that file.
        bool pending = false;
        try
        {
            using (var stream = OpenEntryFile(temporary, FileMode.CreateNew))
            {
                pending = true;
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // Without replace the move fails when the target exists, which surfaces as
            // StorageAccessFailed.
            File.Move(temporary, path, replace);
            pending = false;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new InstallationStateException(
                InstallationFailure.StorageAccessFailed,
                "Installation record cannot be written.");
        }
        finally
        {
            if (pending)
            {
                // Cleanup errors are swallowed, so the original write failure is what propagates.
                try { File.Delete(temporary); }
                catch (Exception cleanupError)
                    when (cleanupError is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private static FileStream OpenEntryFile(string path, FileMode mode)
    {
        var options = new FileStreamOptions
        {
            Mode = mode,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        // New files on Unix get owner read and write only. The mode applies only when a file is
        // created, not to an existing lock file.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        return new FileStream(path, options);
    }

    /// <summary>
    /// Returns true for an existing plain file and false only when the file is absent. A directory
    /// or reparse point throws with the caller's code, and a missing parent becomes
    /// StorageAccessFailed.
    /// </summary>
    private static bool EnsureFileIfExists(
        string path, InstallationFailure invalid, string label)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InstallationStateException(invalid, label + " is not an owned file.");
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new InstallationStateException(
                InstallationFailure.StorageAccessFailed, label + " cannot be inspected.");
        }
    }

    private static void EnsureDirectory(string path)
    {
        try
        {
            // Every ancestor up to the root must be a plain directory. A symbolic link anywhere
            // along /srv/bp/data fails with InvalidLayout, and a missing directory fails with
            // StorageAccessFailed.
            for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
            {
                // Masking to the two flags and requiring exactly Directory refuses a regular file,
                // which has neither flag, and a link or junction, which has ReparsePoint set.
                if ((File.GetAttributes(directory.FullName) &
                    (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                {
                    throw new InstallationStateException(InstallationFailure.InvalidLayout,
                        "Installation directory is not a directory.");
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new InstallationStateException(
                InstallationFailure.StorageAccessFailed,
                "Installation directory cannot be inspected.");
        }
    }

    /// <summary>
    /// Relative roots are refused, and a null root also ends as InvalidLayout through
    /// ArgumentException. For example /srv/./bp/ becomes /srv/bp.
    /// </summary>
    private static string NormalizeRoot(string value)
    {
        try
        {
            if (!Path.IsPathFullyQualified(value))
                throw new InstallationStateException(
                    InstallationFailure.InvalidLayout,
                    "Installation root must be explicit.");
            // A filesystem root such as / keeps its trailing separator here, which Contains allows
            // for.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
        }
        catch (ArgumentException)
        {
            throw new InstallationStateException(InstallationFailure.InvalidLayout,
                "Invalid installation root.");
        }
    }

    /// <summary>
    /// True when candidate equals parent or lies below it. With parent /, the separator is not
    /// doubled, so every absolute path counts as contained and a filesystem root is refused as
    /// either directory.
    /// </summary>
    private static bool Contains(string parent, string candidate)
        => string.Equals(parent, candidate, PathComparison) ||
            candidate.StartsWith(
                Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar,
                PathComparison);

    /// <summary>
    /// Positional records serialize under camelCase names. Rewrites use with copies that change
    /// only Phase.
    /// </summary>
    private sealed record HostRecord(
        int Version, Guid InstallationId, string DataDirectory,
        InstallationPhase Phase);

    private sealed record DataRecord(int Version, Guid InstallationId, InstallationPhase Phase);

    /// <summary>
    /// Setup order is Preparing, Configuring, Installed, and only the host record ever holds
    /// Preparing.
    /// </summary>
    private enum InstallationPhase
    {
        Preparing,
        Configuring,
        Installed
    }

    /// <summary>
    /// Phases are stored as fixed lowercase strings, so a numeric value or other casing in a record
    /// is refused as malformed.
    /// </summary>
    private sealed class PhaseConverter : JsonConverter<InstallationPhase>
    {
        public override InstallationPhase Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                throw new JsonException();
            return reader.GetString() switch
            {
                "preparing" => InstallationPhase.Preparing,
                "configuring" => InstallationPhase.Configuring,
                "installed" => InstallationPhase.Installed,
                _ => throw new JsonException()
            };
        }

        public override void Write(
            Utf8JsonWriter writer, InstallationPhase value, JsonSerializerOptions options)
            => writer.WriteStringValue(value switch
            {
                InstallationPhase.Preparing => "preparing",
                InstallationPhase.Configuring => "configuring",
                InstallationPhase.Installed => "installed",
                _ => throw new JsonException()
            });
    }
}
