/*
 * Keeps a gateway's post-quantum identity rotation as a signed state file, which every write here
 * signs with one long-lived standby identity, while primary identity stores come per version from
 * the _primaryStore factory. A rotation moves from primary to paused
 * (RevokePrimarySigningKeyAsync), to standby once the pause expires (RotateToStandbyAsync), then
 * to a fresh primary (AdvanceStandbyToPrimaryAsync), each step adding one to Version, so primaries
 * sit at versions 0, 3, 6 and so on. VerifyPrimaryRotationAsync then records the fingerprints of
 * earlier primaries in a revocations ledger beside the state file and deletes their database
 * files. Every method that writes holds an exclusive lock file and replaces files by atomic
 * temporary-file moves.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using BriviRa.Security;
using Gateway;

/// <summary>Signed sealed state plus a distinct standby database and identity file.</summary>
internal sealed class GatewayRotationStore
{
    /// <summary>
    /// Steps in one full rotation (primary, paused, standby, new primary), so primary versions and
    /// ledger ordinals are multiples of this value, and LoadLedger and VerifyPrimaryRotationAsync
    /// reject any that are not.
    /// </summary>
    private const int VersionsPerRotation = 3;

    private readonly string _statePath;
    private readonly string _gatewayId;
    private readonly GatewayPqIdentityStore _standbyStore;
    /// <summary>
    /// Maps a state version to the primary identity store for that version: 0 for the genesis
    /// primary, then each later multiple of three.
    /// </summary>
    private readonly Func<long, GatewayPqIdentityStore> _primaryStore;
    private readonly TimeSpan _pauseDuration;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Passed through to every GatewayPqChannel and GatewayPqRotationProtocol call that reads,
    /// generates, signs or verifies.
    /// </summary>
    private readonly string _helper;
    /// <summary>
    /// The revocations ledger lives in the same directory as the state file.
    /// </summary>
    private string RevocationsPath =>
        Path.Combine(Path.GetDirectoryName(_statePath)!, StringTable.Text136());

    public GatewayRotationStore(
        string statePath,
        string gatewayId,
        GatewayPqIdentityStore standbyStore,
        Func<long, GatewayPqIdentityStore> primaryStore,
        TimeSpan pauseDuration,
        TimeProvider clock,
        string helper)
    {
        _statePath = statePath; _gatewayId = gatewayId; _standbyStore = standbyStore; _primaryStore = primaryStore; _pauseDuration = pauseDuration;
        _clock = clock; _helper = helper;
    }

    /// <summary>
    /// Loads the existing state, or creates the genesis state at version 0 signed by the standby.
    /// The .initializing marker separates an interrupted first run, which can resume, from a lost
    /// state file: without the marker, an existing standby means the state was lost, and the call
    /// refuses to start over.
    /// </summary>
    public async Task<GatewayPqRotationState> LoadStateAsync(CancellationToken c)
    {
        await using var entryLock = AcquireLock();
        EnsureNotLink(_statePath);
        var marker = _statePath + ".initializing";
        EnsureNotLink(marker);
        // An existing state means initialization finished, so a leftover marker is removed; the
        // load runs under the lock already held here.
        if (File.Exists(_statePath))
        {
            var existing = await LoadStateAtVersionAsync(0, c);
            File.Delete(marker);
            return existing;
        }
        using var genesisPrimary = _primaryStore(0).Load();
        if (!File.Exists(marker))
        {
            try
            {
                // Loading a standby successfully here, with no marker, means a standby exists
                // without any state; only FileNotFoundException lets initialization go on.
                using var orphanedStandby = _standbyStore.Load();
                throw new InvalidDataException(
                    "Состояние ротации утеряно, хотя резерв уже создан. Восстановите подписанное состояние.");
            }
            catch (FileNotFoundException)
            {
                // The marker is written before the standby is generated, so a crash after
                // generation is resumed on the next call rather than treated as loss.
                WriteAtomically(marker, "initializing\n", overwrite: false);
            }
        }
        using var standby = await _standbyStore.CreateOrLoadAsync(
            GenerateIdentityAsync, c);
        var standbyIdentity = await ReadPublicIdentityAsync(standby, c);
        var genesis = await ReadPublicIdentityAsync(genesisPrimary, c);
        var state = new GatewayPqRotationState(
            _gatewayId, 0, "primary", genesis, null, null);
        // With overwrite false, the write fails rather than replacing a state file that appeared
        // after the existence check; the marker is removed only once the state is on disk.
        await SignAndPersistStateAsync(state, standby, standbyIdentity, c, overwrite: false);
        File.Delete(marker);
        return state;
    }

    public async Task<string> ReadStandbyFingerprintAsync(CancellationToken c)
    {
        using var standby = _standbyStore.Load();
        return await ReadPublicIdentityAsync(standby, c);
    }

    public async Task<GatewayPqRotationState> LoadStateAtVersionAsync(long minimumVersion, CancellationToken c)
    {
        var state = await LoadStateWithAnnouncementAsync(minimumVersion, c);
        return state.State;
    }

    public async Task<string> ReadAnnouncementAtVersionAsync(long minimumVersion, CancellationToken c)
    {
        var state = await LoadStateWithAnnouncementAsync(minimumVersion, c);
        return state.Announcement;
    }

    /// <summary>
    /// Takes no lock; it reads the standby's public identity again each time and verifies the state
    /// file against it and minimumVersion.
    /// </summary>
    internal async Task<(GatewayPqRotationState State, string Announcement)> LoadStateWithAnnouncementAsync(
        long minimumVersion,
        CancellationToken c)
    {
        var standbyIdentity = await ReadStandbyFingerprintAsync(c);
        return await ReadSignedStateAsync(standbyIdentity, minimumVersion, c);
    }

    /// <summary>
    /// Moves a primary-phase state to paused and names the revoked key. Repeating the call for a
    /// key the state already names, or for one recorded in the ledger after its files were deleted,
    /// returns the current state instead of failing.
    /// </summary>
    public async Task<GatewayPqRotationState> RevokePrimarySigningKeyAsync(
        string expectedPrimarySigningKeyId,
        long minimumVersion,
        CancellationToken c)
    {
        ArgumentException.ThrowIfNullOrEmpty(expectedPrimarySigningKeyId);
        if (!GatewayPqRotationProtocol.IsValidKeyId(
                expectedPrimarySigningKeyId)) throw new InvalidDataException(
                "Требуется отпечаток ключа ML-DSA-87.");
        await using var entryLock = AcquireLock();
        using var currentStandby = _standbyStore.Load();
        var currentIdentity = await ReadPublicIdentityAsync(currentStandby, c);
        (GatewayPqRotationState loaded, _) = await ReadSignedStateAsync(currentIdentity, minimumVersion, c);
        if (loaded.RevokedSigningKeyId == expectedPrimarySigningKeyId)
            return loaded;
        if (loaded.Phase is not "primary" || GatewayPqRotationProtocol.ComputeKeyId(
                loaded.ActiveIdentity) != expectedPrimarySigningKeyId)
        {
            // VerifyPrimaryRotationAsync writes the fingerprints of deleted primaries to this
            // ledger, so a late revoke of one of them still resolves here.
            if (LoadLedger(RevocationsPath).ContainsValue(expectedPrimarySigningKeyId))
            {
                return loaded;
            }
            throw new InvalidOperationException("Отпечаток не совпадает с текущим основным ключом подписи.");
        }
        File.Delete(_statePath + ".initializing");
        var resumeAt = _clock.GetUtcNow() + _pauseDuration;
        // The resume time is rounded up to a whole Unix second: now at 100.2 s plus a 30 s pause
        // gives 130.2, which truncates to 130, and the nonzero tick remainder adds 1 to give 131,
        // so the pause never ends early.
        var delayedWholeSecond = resumeAt
            .ToUnixTimeSeconds() + (resumeAt.Ticks % TimeSpan.TicksPerSecond != 0
            ? 1 : 0);
        // While paused, the active identity is the standby's own; RotateToStandbyAsync keeps it,
        // so the standby phase later opens the standby store.
        var updated = loaded with
        {
            Version = checked(loaded.Version + 1),
            Phase = "paused",
            ActiveIdentity = currentIdentity,
            RevokedSigningKeyId = expectedPrimarySigningKeyId,
            ResumeAtUnixSeconds = delayedWholeSecond
        };
        await SignAndPersistStateAsync(updated, currentStandby, currentIdentity, c, overwrite: true);
        return updated;
    }

    /// <summary>
    /// Returns the state unchanged unless it is paused and the current Unix second has reached
    /// ResumeAtUnixSeconds, so an early or repeated call is harmless.
    /// </summary>
    public async Task<GatewayPqRotationState> RotateToStandbyAsync(long minimumVersion, CancellationToken c)
    {
        await using var entryLock = AcquireLock();
        using var standby = _standbyStore.Load();
        var standbyIdentity = await ReadPublicIdentityAsync(standby, c);
        var (loaded, _) = await ReadSignedStateAsync(
            standbyIdentity, minimumVersion, c);
        if (loaded.Phase is not "paused" || _clock.GetUtcNow()
                .ToUnixTimeSeconds() < loaded.ResumeAtUnixSeconds)
        {
            return loaded;
        }
        var updated = loaded with
        {
            Version = checked(loaded.Version + 1),
            Phase = "standby"
        };
        await SignAndPersistStateAsync(updated, standby, standbyIdentity, c, overwrite: true);
        return updated;
    }

    /// <summary>
    /// Acts only while the state is still in standby at exactly standbyVersion, so a caller holding
    /// an outdated version gets the current state back instead of causing a second switch.
    /// </summary>
    public async Task<GatewayPqRotationState> AdvanceStandbyToPrimaryAsync(
        long standbyVersion,
        long minimumVersion,
        CancellationToken c)
    {
        await using var entryLock = AcquireLock();
        using var currentStandby = _standbyStore.Load();
        var currentIdentity = await ReadPublicIdentityAsync(currentStandby, c);
        var (current, _) = await ReadSignedStateAsync(currentIdentity, minimumVersion, c);
        if (current.Phase is not "standby" ||
            current.Version != standbyVersion)
        {
            return current;
        }
        // Example: a standby at version 2 yields primary store 3, the next multiple of three.
        var primaryVersion = checked(standbyVersion + 1);
        var newPrimary = await _primaryStore(primaryVersion).CreateOrLoadAsync(
            GenerateIdentityAsync, c);
        try
        {
            var switched = current with
            {
                Version = primaryVersion,
                Phase = "primary",
                ActiveIdentity = await ReadPublicIdentityAsync(newPrimary, c)
            };
            // The standby still signs, and RevokedSigningKeyId carries over from the pause, which
            // is how VerifyPrimaryRotationAsync tells a finished rotation from genesis.
            await SignAndPersistStateAsync(switched, currentStandby, currentIdentity, c,
                overwrite: true);
            return switched;
        }
        finally { newPrimary.Dispose(); }
    }

    /// <summary>
    /// Deletes the database files of earlier primary versions after checking them against the
    /// signed state, recording each fingerprint in the ledger first. Does nothing unless the state
    /// is a rotated primary at exactly primaryVersion.
    /// </summary>
    public async Task VerifyPrimaryRotationAsync(long primaryVersion, CancellationToken c)
    {
        await using var entryLock = AcquireLock();
        using var currentStandby = _standbyStore.Load();
        var currentIdentity = await ReadPublicIdentityAsync(currentStandby, c);
        var (current, _) = await ReadSignedStateAsync(currentIdentity, primaryVersion, c);
        if (current.Phase is not "primary" ||
            current.Version != primaryVersion ||
            current.RevokedSigningKeyId is null) return;
        if (primaryVersion % VersionsPerRotation != 0) throw new InvalidDataException(
            "Версия основного комплекта не соответствует завершённой ротации.");
        // Opening the current primary confirms its store matches the signed ActiveIdentity before
        // anything is deleted; the handle stays open until the method ends.
        using var revoked = await OpenStateIdentityAsync(current, c);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // Files of the live primary and the standby must never be deletion targets; the comparison
        // ignores case on Windows.
        var protectedFiles = GetDatabaseFiles(_primaryStore(primaryVersion).DatabasePath)
            .Concat(GetDatabaseFiles(_standbyStore.DatabasePath))
            .ToHashSet(comparison);
        var ledger = LoadLedger(RevocationsPath);
        var before = ledger.Count;
        // The primary just before this one, for example 3 when primaryVersion is 6, is the one
        // whose key the state names as revoked.
        var ordinal = primaryVersion - VersionsPerRotation;
        var retainedFingerprint = GatewayPqRotationProtocol.ComputeKeyId(
            current.ActiveIdentity);
        var standbyFingerprint = GatewayPqRotationProtocol.ComputeKeyId(
            currentIdentity);
        var deletions = new System.Collections.Generic.List<string>();
        // Visits each earlier primary ordinal; for primaryVersion 6 these are 0 and 3.
        for (var removed = 0L; removed < primaryVersion; removed += VersionsPerRotation)
        {
            var store = _primaryStore(removed);
            var files = GetDatabaseFiles(store.DatabasePath);
            if (files.Any(protectedFiles.Contains))
            {
                throw new InvalidDataException("Отозванный сейф совпадает с действующим хранилищем.");
            }
            var deletable = files.Where(ExistsAsFile).ToArray();
            // Without a ledger entry, the fingerprint comes from the database if it still exists,
            // or, for the immediate predecessor only, from the signed revoked key; older ordinals
            // with neither are skipped.
            if (!ledger.TryGetValue(removed, out var fingerprint))
            {
                if (deletable.Contains(store.DatabasePath, comparison))
                {
                    using (var identity = store.Load())
                    {
                        fingerprint = GatewayPqRotationProtocol.ComputeKeyId(
                            await ReadPublicIdentityAsync(identity, c));
                    }
                    // The existence check runs again, so deletions match the files present after
                    // the store was opened and disposed.
                    deletable = files.Where(ExistsAsFile).ToArray();
                }
                else if (removed == ordinal)
                {
                    fingerprint = current.RevokedSigningKeyId;
                }
                else
                {
                    continue;
                }
                ledger.Add(removed, fingerprint);
            }
            // Refuses to delete a store that holds the live or standby key, and requires the
            // predecessor's fingerprint to equal the revoked key.
            if (fingerprint == retainedFingerprint ||
                fingerprint == standbyFingerprint ||
                removed == ordinal && fingerprint !=
                current.RevokedSigningKeyId)
            {
                throw new InvalidDataException("Отпечаток удаляемого комплекта не соответствует отзыву.");
            }
            deletions.AddRange(deletable);
        }
        // The ledger is written before any deletion, so a fingerprint is never lost along with its
        // database; it is rewritten only when entries were added.
        if (before != ledger.Count)
        {
            WriteAtomically(RevocationsPath, string.Concat(ledger.Select(
                static entry => FormattableString.Invariant(
                    $"{entry.Key}\t{entry.Value}\n"))), overwrite: true);
        }
        foreach (var file in deletions)
        {
            // Each path is checked for links again right before it is deleted.
            EnsureNotLink(file);
            File.Delete(file);
        }
    }

    /// <summary>
    /// Returns the identity for the state's phase only if its public identity equals the signed
    /// ActiveIdentity; the caller then owns it and must dispose it. A paused state has no usable
    /// identity.
    /// </summary>
    public async Task<GatewayPqIdentity> OpenStateIdentityAsync(
        GatewayPqRotationState state,
        CancellationToken c)
    {
        var store = state.Phase switch
        {
            "primary" => _primaryStore(state.Version),
            "standby" => _standbyStore,
            _ => throw new InvalidOperationException("Защищённый обмен приостановлен.")
        };
        var identity = store.Load();
        try
        {
            if (await ReadPublicIdentityAsync(identity, c) != state.ActiveIdentity)
            {
                throw new InvalidDataException(
                    "Активный сейф не соответствует подписанному состоянию ротации.");
            }
            return identity;
        }
        catch
        {
            identity.Dispose();
            throw;
        }
    }

    private async Task<(GatewayPqRotationState State, string Announcement)> ReadSignedStateAsync(
        string standbyIdentity,
        long minimumVersion,
        CancellationToken c)
    {
        EnsureNotLink(_statePath);
        // FileShare.Delete lets WriteAtomically's move replace the file while a reader still has
        // it open.
        using var stream = new FileStream(_statePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        // One byte beyond the 16384-byte limit is read so that an oversized file shows up: a
        // 20000-byte file yields 16385 and is rejected, and an empty file yields 0.
        var buffer = new byte[16385];
        var read = await stream.ReadAtLeastAsync(buffer, buffer.Length,
            throwOnEndOfStream: false, c);
        if (read == 0 || read > 16384 || !Ascii.IsValid(buffer.AsSpan(0, read)))
        {
            throw new InvalidDataException("Некорректный файл подписанного состояния ротации.");
        }
        var announcement = Encoding.ASCII.GetString(buffer, 0, read);
        // The verified state and the exact ASCII text are returned together, so callers can pass
        // on the signed announcement unchanged.
        var state = await GatewayPqRotationProtocol.VerifyAnnouncementAsync(
            _helper, announcement, _gatewayId, standbyIdentity, minimumVersion, c);
        return (state, announcement);
    }

    private async Task SignAndPersistStateAsync(
        GatewayPqRotationState state,
        GatewayPqIdentity standby,
        string standbyIdentity,
        CancellationToken c,
        bool overwrite = true)
    {
        var result = await GatewayPqRotationProtocol.SignStateAsync(
            _helper, state, standby, standbyIdentity, c);
        // Cancellation is checked after signing, so a cancelled call never writes; overwrite false
        // is used only for the genesis state.
        c.ThrowIfCancellationRequested();
        WriteAtomically(_statePath, result, overwrite: overwrite);
    }

    /// <summary>
    /// Helper calls are bounded by RunWithDeadlineAsync as well as by the caller's token.
    /// </summary>
    private async Task<string> ReadPublicIdentityAsync(
        GatewayPqIdentity identity, CancellationToken c) =>
        await GatewayPqRotationProtocol.RunWithDeadlineAsync(
            ct => GatewayPqChannel.ReadPublicIdentityAsync(_helper, identity, ct), c);

    private async Task<byte[]> GenerateIdentityAsync(CancellationToken c) =>
        await GatewayPqRotationProtocol.RunWithDeadlineAsync(
            cancellation => GatewayPqChannel.GenerateIdentityAsync(_helper, cancellation),
            c);

    /// <summary>
    /// The bare database path comes last, so deletions remove its three companion paths before the
    /// main file.
    /// </summary>
    private static string[] GetDatabaseFiles(string path) =>
        [path + StringTable.Text137(), path + StringTable.Text138(), path + StringTable.Text139(), path];

    /// <summary>
    /// Parses ordinal-tab-fingerprint lines into a map sorted by ordinal, and a missing file gives
    /// an empty ledger. NumberStyles.None accepts digits only; any malformed line, ordinal that is
    /// not a multiple of three, invalid key id or duplicate ordinal makes the whole load fail.
    /// </summary>
    private static System.Collections.Generic.SortedDictionary<long, string> LoadLedger(
        string path)
    {
        var result = new System.Collections.Generic.SortedDictionary<long, string>();
        if (!ExistsAsFile(path)) return result;
        foreach (var line in File.ReadLines(path, Encoding.ASCII))
        {
            var parts = line.Split('\t');
            if (parts is not [var ordinal, var fingerprint] ||
                !long.TryParse(ordinal, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var parsedOrdinal) ||
                parsedOrdinal % VersionsPerRotation != 0 ||
                !GatewayPqRotationProtocol.IsValidKeyId(fingerprint) ||
                !result.TryAdd(parsedOrdinal, fingerprint))
            {
                throw new InvalidDataException(StringTable.Text140());
            }
        }
        return result;
    }

    /// <summary>
    /// Returns false only when the file or its directory is missing; links and directories throw
    /// instead.
    /// </summary>
    private static bool ExistsAsFile(string path)
    {
        EnsureNotLink(path);
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
            {
                throw new IOException(StringTable.Text141());
            }
            return true;
        }
        catch (IOException e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the lock file with no sharing, so a second opener fails instead of waiting; disposing
    /// the returned stream releases the lock.
    /// </summary>
    private FileStream AcquireLock()
    {
        var marker = _statePath + StringTable.Text142();
        EnsureNotLink(marker);
        return new FileStream(marker, WriteOptions(FileMode.OpenOrCreate));
    }

    /// <summary>
    /// Writes a uniquely named temporary file beside the target, flushes it to disk, then moves it
    /// over the target; with overwrite false the move fails if the target exists. The temporary
    /// file is deleted on any failure after it was created, but not after a successful move.
    /// </summary>
    private static void WriteAtomically(string path, string line, bool overwrite)
    {
        var temporary = path + StringTable.Text37() + Guid.NewGuid().ToString(
            StringTable.Text38()) + StringTable.Text39();
        var created = false;
        try
        {
            using (var stream = new FileStream(
                temporary, WriteOptions(FileMode.CreateNew)))
            {
                created = true;
                stream.Write(Encoding.ASCII.GetBytes(line));
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite);
            created = false;
        }
        finally
        {
            if (created) File.Delete(temporary);
        }
    }

    private static FileStreamOptions WriteOptions(FileMode mode)
    {
        var options = new FileStreamOptions
        {
            Mode = mode,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        // On Unix, new files get owner read and write permission only.
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        return options;
    }

    /// <summary>
    /// Throws for a symbolic link or an existing reparse point; a path that does not exist passes.
    /// </summary>
    private static void EnsureNotLink(string path)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget is not null ||
            info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(StringTable.Text143());
        }
    }
}
