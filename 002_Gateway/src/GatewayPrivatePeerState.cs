/*
 * Maps configured partner authorities to partner gateways whose signed key-rotation status is
 * fetched through the configured helper path, checked against the last state committed on disk,
 * and saved per partner. Load validates the configuration and builds one Peer per distinct gateway
 * id, shared by every authority that names it. Route and key lookups call Peer.GetStatusAsync.
 * That call serialises itself with a semaphore and takes an exclusive lock file. It then replays
 * the committed file, validates the fresh status against it, saves the status when it is newer and
 * caches the result for Knows.
 */
using System.Security.Cryptography;
using System.Text;
using App.Strings;
using Gateway;

internal sealed class GatewayPrivatePeerState : IDisposable
{
    /// <summary>
    /// Upper bound for a committed state file. The reader allocates one extra byte so that an
    /// oversized file is detected rather than silently truncated.
    /// </summary>
    private const int MaximumPeerFileBytes = 16384;

    private const UnixFileMode PeerFileMode = UnixFileMode.UserRead |
                                              UnixFileMode.UserWrite;

    private const UnixFileMode PeerDirectoryMode = UnixFileMode.UserRead |
                                                   UnixFileMode.UserWrite |
                                                   UnixFileMode.UserExecute;

    /// <summary>
    /// Several authorities may map to the same Peer instance.
    /// </summary>
    private readonly Dictionary<string, Peer> _byAuthority;
    /// <summary>
    /// One entry per distinct gateway id, used for key searches and disposal.
    /// </summary>
    private readonly Peer[] _peers;

    private GatewayPrivatePeerState(Dictionary<string, Peer> routes, Peer[] peers)
    {
        _byAuthority = routes;
        _peers = peers;
    }

    public static GatewayPrivatePeerState Load(string configurationJson, string statePath, string helper)
    {
        var configuration = LocalRelaySettings.LoadBoundedJson<Configuration>(
            configurationJson, StringTable.Text122());
        // Requires a peer list and a fully qualified state path even when the list is empty.
        if (configuration.Peers == null || !Path.IsPathFullyQualified(statePath))
        {
            throw new InvalidDataException(StringTable.Text123());
        }

        var routes = new Dictionary<string, Peer>(StringComparer.Ordinal);
        var identities = new Dictionary<string, Peer>(StringComparer.Ordinal);
        var keyIds = new HashSet<string>(StringComparer.Ordinal);
        var root = Path.Combine(Path.GetFullPath(statePath), StringTable.Text124());
        // The state directory is touched only when peers exist. The parent is checked first, then
        // the root is created owner-only and checked itself, so a root of the wrong type or mode
        // is rejected.
        if (configuration.Peers.Length != 0)
        {
            ValidateDirectory(Path.GetDirectoryName(root)!);
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(root);
            else Directory.CreateDirectory(root, PeerDirectoryMode);
            ValidateDirectory(root);
        }

        foreach (var peer in configuration.Peers)
        {
            if (peer == null ||
                !GatewayConnectRequest.TryParseAuthority(peer.Authority, out var authority) ||
                string.IsNullOrWhiteSpace(peer.GatewayId) || peer.GatewayId.Length > 128 ||
                peer.GatewayId.Any(char.IsControl))
            {
                throw new InvalidDataException(StringTable.Text125());
            }

            var identity = new Identity(
                peer.GatewayId,
                NormalizeStatusOrigin(peer.StatusOrigin),
                peer.InitialPrimary,
                peer.Standby);
            // The first sighting of a gateway id builds its Peer. A repeat must carry an equal
            // Identity record, compared by value across id, status URI, initial and standby.
            if (!identities.TryGetValue(peer.GatewayId, out var state))
            {
                var initial = GatewayPqRotationProtocol.ComputeKeyId(identity.Initial);
                var standby = GatewayPqRotationProtocol.ComputeKeyId(identity.Standby);
                // Key ids must be unique across all gateways. This also rejects a gateway whose
                // initial and standby keys give the same id, because the second Add fails.
                if (!keyIds.Add(initial) || !keyIds.Add(standby))
                {
                    throw new InvalidDataException(StringTable.Text126());
                }

                // The file name is the SHA-256 hex of the gateway id, so the characters of the id
                // never reach the file path.
                var file = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(peer.GatewayId))) +
                           StringTable.Text127();
                state = new Peer(identity, initial, standby, Path.Combine(root, file), helper);
                identities.Add(peer.GatewayId, state);
            }
            else if (state.Identity != identity)
            {
                throw new InvalidDataException(StringTable.Text128());
            }

            // Each authority routes to exactly one peer, and a repeated authority is rejected.
            if (!routes.TryAdd(authority, state))
            {
                throw new InvalidDataException(StringTable.Text129());
            }
        }

        return new GatewayPrivatePeerState(routes, identities.Values.ToArray());
    }

    public async Task<string> ResolveRouteOriginAsync(GatewayOutboundRoute route, CancellationToken stopping)
    {
        // Authorities without a configured partner pass the route's own identity through
        // unchanged.
        if (!_byAuthority.TryGetValue(route.Authority, out var peer))
        {
            return route.PeerIdentity;
        }

        // A known authority must be pinned to the partner's configured initial key before any
        // status is fetched.
        if (route.PeerIdentity != peer.Identity.Initial)
        {
            throw new CryptographicException("Начальные ключи партнёра не совпадают с ключами исходящего маршрута.");
        }

        var status = await peer.GetStatusAsync(stopping);
        if (status.Phase == "paused")
        {
            throw new InvalidDataException("Партнёр приостановил защищённые соединения.");
        }

        return status.ActiveIdentity;
    }

    public async Task<TrustEntry?> ResolveRotatedKeyAsync(
        string keyId, string? requested, TrustRegistry trust,
        CancellationToken stopping)
    {
        // Taking two matches is enough to tell none, one or ambiguous apart. An ambiguous key id
        // resolves to nothing.
        var matches = _peers.Where(peer => peer.Knows(keyId)).Take(2).ToArray();
        if (matches.Length > 1)
        {
            return null;
        }

        if (matches.Length == 1)
        {
            return await ResolveKnownAsync(
                matches[0], keyId, requested, trust, stopping);
        }

        // With no peer claiming the key, a fixed trust entry wins before any status is fetched.
        var fixedEntry = trust.Find(keyId, null);
        if (fixedEntry != null)
        {
            return fixedEntry;
        }

        // As a last resort every peer is queried. If peers A and B both report an active identity
        // whose id equals keyId, the second hit returns null instead of choosing one.
        TrustEntry? discovered = null;
        foreach (var peer in _peers)
        {
            stopping.ThrowIfCancellationRequested();
            var entry = await ResolveKnownAsync(
                peer, keyId, requested, trust, stopping);
            if (entry == null)
            {
                continue;
            }

            if (discovered != null)
            {
                return null;
            }

            discovered = entry;
        }

        return discovered;
    }

    /// <summary>
    /// Only the active identity of the partner's current signed state resolves, never while it is
    /// paused, and it resolves to the trust entry of the partner's configured initial key.
    /// </summary>
    private static async Task<TrustEntry?> ResolveKnownAsync(
        Peer peer, string keyId, string? requested, TrustRegistry trust,
        CancellationToken stopping)
    {
        var status = await peer.GetStatusAsync(stopping);
        return status.Phase != "paused" && GatewayPqRotationProtocol.ComputeKeyId(status.ActiveIdentity) == keyId
            ? trust.Find(peer.InitialKeyId)
            : null;
    }

    public void Dispose()
    {
        foreach (var peer in _peers)
        {
            peer.Dispose();
        }
    }

    /// <summary>
    /// Accepts only an absolute https origin with a real host, a positive port and no user info,
    /// query or fragment. Its path must equal the expected path, and a host whose IdnHost contains
    /// '%' is refused.
    /// </summary>
    private static Uri NormalizeStatusOrigin(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps || !parsed.IsWellFormedOriginalString() ||
            parsed.Host.Length == 0 || parsed.IdnHost.IndexOf('%', StringComparison.Ordinal) >= 0 ||
            parsed.Port <= 0 || parsed.UserInfo.Length != 0 ||
            parsed.AbsolutePath != StringTable.Text66() ||
            parsed.Query.Length != 0 || parsed.Fragment.Length != 0)
        {
            throw new InvalidDataException(StringTable.Text130());
        }

        // Rescans the raw text after the fixed-length prefix, because the parsed Uri may have
        // normalised it. The first '/', '?' or '#' must begin exactly the expected path.
        var suffix = value.AsSpan(StringTable.Text131().Length);
        var delimiter = suffix.IndexOfAny('/', '?', '#');
        if (delimiter >= 0 && !suffix[delimiter..].SequenceEqual(StringTable.Text66().AsSpan()))
        {
            throw new InvalidDataException(StringTable.Text130());
        }

        // The status endpoint is resolved relative to the validated origin.
        return new Uri(parsed, StringTable.Text132());
    }

    private static void ValidateDirectory(string path)
    {
        // Must be a real directory rather than a reparse point. Outside Windows its mode must also
        // be exactly owner read, write and execute.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) !=
            FileAttributes.Directory || !OperatingSystem.IsWindows() &&
            File.GetUnixFileMode(path) != PeerDirectoryMode)
        {
            throw new UnauthorizedAccessException(StringTable.Text133());
        }
    }

    /// <summary>
    /// Returns false only when the file does not exist. A directory, device, reparse point or wrong
    /// Unix mode throws instead.
    /// </summary>
    private static bool ValidatePeerFile(string path)
    {
        try
        {
            if ((File.GetAttributes(path) &
                 (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0 ||
                !OperatingSystem.IsWindows() &&
                File.GetUnixFileMode(path) != PeerFileMode)
            {
                throw new InvalidDataException(StringTable.Text134());
            }

            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Write-only and unshared. On Unix, newly created files get owner read/write only.
    /// </summary>
    private static FileStreamOptions PeerFileOptions(FileMode mode)
    {
        var options = new FileStreamOptions
        {
            Mode = mode, Access = FileAccess.Write, Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = PeerFileMode;
        }

        return options;
    }

    /// <summary>
    /// Committed state must be non-empty ASCII no longer than the cap.
    /// </summary>
    private static string ParsePeerState(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty || bytes.Length > MaximumPeerFileBytes || !Ascii.IsValid(bytes))
        {
            throw new InvalidDataException(StringTable.Text135());
        }

        return Encoding.ASCII.GetString(bytes);
    }

    private sealed record Configuration(PeerConfiguration[] Peers);

    private sealed record PeerConfiguration(string Authority, string GatewayId, string StatusOrigin, string InitialPrimary, string Standby);

    private sealed record Identity(string GatewayId, Uri StatusUri, string Initial, string Standby);

    private sealed class Peer : IDisposable
    {
        private readonly string _statePath;
        private readonly string _helperPath;
        private readonly string? _standby;
        /// <summary>
        /// Last validated state. It is written with Volatile.Write so that Knows can read it
        /// without taking the semaphore.
        /// </summary>
        private GatewayPqRotationState? _previous;
        /// <summary>
        /// Serialises status refreshes for this peer within the process.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public Peer(Identity identity, string initialKeyId, string? standbyKeyId, string statePath, string helper)
        {
            Identity = identity;
            InitialKeyId = initialKeyId;
            _standby = standbyKeyId;
            _statePath = statePath;
            _helperPath = helper;
        }

        public Identity Identity { get; }
        public string InitialKeyId { get; }

        public void Dispose()
        {
            _lock.Dispose();
        }

        /// <summary>
        /// Recognises the configured keys and, once a status has been cached, its revoked signing
        /// key and current active identity.
        /// </summary>
        public bool Knows(string keyId)
        {
            if (keyId == InitialKeyId || keyId == _standby)
            {
                return true;
            }

            var cached = Volatile.Read(ref _previous);
            return cached != null
                   && (cached.RevokedSigningKeyId == keyId ||
                       GatewayPqRotationProtocol.ComputeKeyId(cached.ActiveIdentity) == keyId);
        }

        public async Task<GatewayPqRotationState> GetStatusAsync(CancellationToken stopping)
        {
            await _lock.WaitAsync(stopping);
            try
            {
                var status = await GatewayPqRotationWire.ReadRotationStatusAsync(
                                 _helperPath, Identity.StatusUri, stopping);
                var lockPath = _statePath + ".lock";
                ValidatePeerFile(lockPath);
                // FileShare.None keeps other openers of this lock path out until the method
                // returns, covering the read, validation and save of the committed file.
                using var lockFile = new FileStream(lockPath, PeerFileOptions(FileMode.OpenOrCreate));
                var previous = await LoadCommittedAsync(stopping);
                var candidate = await ValidateAsync(status, previous, stopping);
                // Only a first state or a strictly higher version is written. The raw status text
                // is stored, not the validated object.
                if (previous == null || candidate.Version > previous.Version)
                {
                    Save(status);
                }

                // Cached even when nothing was saved, so Knows reflects the latest validated
                // state.
                Volatile.Write(ref _previous, candidate);
                return candidate;
            }
            finally
            {
                _lock.Release();
            }
        }

        private Task<GatewayPqRotationState> ValidateAsync(
            string status, GatewayPqRotationState? previous, CancellationToken stopping)
        {
            return GatewayPqRotationProtocol.ApplyRotationAsync(
                _helperPath, status, Identity.GatewayId, Identity.Initial, Identity.Standby,
                previous, stopping);
        }

        private async Task<GatewayPqRotationState?> LoadCommittedAsync(CancellationToken stopping)
        {
            // A missing file is normal only before anything has been cached. Once a state is
            // cached, disappearance is an error.
            if (!ValidatePeerFile(_statePath))
            {
                if (_previous != null)
                {
                    throw new InvalidDataException("Сохранённое состояние ключей партнёра исчезло.");
                }

                return null;
            }

            var stateReference = new FileStream(
                _statePath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            try
            {
                // For example, a 20000-byte file makes ReadAtLeast return 16385 bytes, which
                // ParsePeerState rejects as over the cap.
                var bytes = new byte[MaximumPeerFileBytes + 1];
                var length = stateReference.ReadAtLeast(bytes, bytes.Length, false);
                var committed = ParsePeerState(bytes.AsSpan(0, length));
                // The committed text is re-validated against the cached state, so a file rolled
                // back behind it is checked by the protocol.
                return await ValidateAsync(committed, _previous, stopping);
            }
            finally
            {
                stateReference.Dispose();
            }
        }

        private void Save(string status)
        {
            var temporary = _statePath + StringTable.Text37() + Guid.NewGuid().ToString(StringTable.Text38()) +
                            StringTable.Text39();
            // pending is set only after CreateNew succeeds, so the cleanup never deletes a file
            // this call did not create.
            var pending = false;
            try
            {
                using (var output = new FileStream(temporary, PeerFileOptions(FileMode.CreateNew)))
                {
                    pending = true;
                    output.Write(Encoding.ASCII.GetBytes(status));
                    // Flushed to disk before the rename, so the replaced file never holds
                    // unwritten data.
                    output.Flush(true);
                }

                // Overwrites the committed file in one move. If the move throws, the temporary
                // file is deleted.
                File.Move(temporary, _statePath, true);
                pending = false;
            }
            finally
            {
                if (pending)
                {
                    File.Delete(temporary);
                }
            }
        }
    }
}
