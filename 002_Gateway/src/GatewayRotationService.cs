/*
 * Coordinates a versioned rotation state held by GatewayRotationStore. Every public operation and
 * the polling step take the single-slot semaphore, reload state against the last seen version, and
 * store the version they observed. Leases hand out an identity with a token linked to the current
 * activation source, and their callback records which version was used. The polling loop uses that
 * record to move standby to primary. RotateSigningKeyAsync swaps the activation source so that
 * outstanding lease tokens are cancelled.
 */
using System.Security.Cryptography;
using System.Text.Json;
using App.Strings;
using Gateway;

/// <summary>
/// Serializes all rotation state observation, identity leases and signing key
/// activation through one gate. It also owns the background polling loop.
/// </summary>
internal sealed class GatewayRotationService : IDisposable
{
    public GatewayRotationService(GatewayRotationStore store)
    {
        _store = store;
    }

    public async Task PollRotationAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadPairedStateAsync(token);
            if (state.Phase != "paused")
            {
                // Opens the identity only to exercise it against the current state and disposes it
                // at once, so nothing is kept.
                using (await _store.OpenStateIdentityAsync(state, token)) { }
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<AuthenticationSession> AcquireLeaseAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadPairedStateAsync(token);
            // A paused state yields null instead of a session, so callers must check the result.
            if (state.Phase == "paused")
                return null!;
            var identity = await _store.OpenStateIdentityAsync(state, token);
            try
            {
                // Cancelling either the caller's token or the current activation source cancels
                // the session's token. If building the session throws, the identity is disposed
                // before rethrowing.
                var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _activationCancellation.Token);
                return new AuthenticationSession(identity, linked, () => RecordActiveVersion(state));
            }
            catch
            {
                identity.Dispose();
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<string> AdvanceSigningKeyAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var result = await _store.LoadStateWithAnnouncementAsync(_lastVersion, token);
            _lastVersion = result.State.Version;
            return result.Announcement;
        }
        finally { _gate.Release(); }
    }

    public async Task RotateSigningKeyAsync(string expectedSigningKeyId, CancellationToken token = default)
    {
        CancellationTokenSource old;
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadPairedStateAsync(token);
            var next = await _store.RevokePrimarySigningKeyAsync(
                expectedSigningKeyId, _lastVersion, token);
            // When revocation leaves the version unchanged, the activation source is kept and no
            // lease is cancelled.
            if (next.Version == state.Version) return;
            _lastVersion = next.Version;
            old = _activationCancellation;
            _activationCancellation = new CancellationTokenSource();
        }
        finally { _gate.Release(); }
        // Cancellation runs after the gate is released, so the gate is not held while callbacks
        // registered on linked session tokens run. The old source is disposed afterwards.
        using (old)
        {
            await old.CancelAsync();
        }
    }

    /// <summary>
    /// A .NET Timer can create a fresh thread-pool callback while its previous
    /// async callback is still awaiting. Keep exactly one async loop per host.
    /// </summary>
    public async Task RunPollingLoopAsync(CancellationToken stopping)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        Type? errorType = null;
        try
        {
            while (await timer.WaitForNextTickAsync(stopping))
            {
                try
                {
                    await ObserveStandbyAsync(stopping);
                    errorType = null;
                }
                catch (Exception exception) when (
                    exception is IOException or InvalidDataException or
                    CryptographicException or UnauthorizedAccessException or
                    FormatException or JsonException)
                {
                    // Each exception type is logged once per run of consecutive failures of that
                    // type, and a success clears errorType. For example, IOException, IOException,
                    // success, IOException logs twice. Exception types outside the filter end the
                    // loop.
                    if (errorType != exception.GetType())
                        Console.Error.WriteLine(
                            $"BRIVIRA_ROTATION_UPDATE_FAILED type={exception.GetType().Name}");
                    errorType = exception.GetType();
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
    }

    private async Task ObserveStandbyAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var state = await ReadPairedStateAsync(token);
            // Paused moves to standby. Standby moves to primary only after a lease callback has
            // recorded that same version as active.
            if (state.Phase == "paused")
                state = await _store.RotateToStandbyAsync(_lastVersion, token);
            else if (state.Phase == "standby" &&
                     Volatile.Read(ref _lastActiveVersion) == state.Version)
                state = await _store.AdvanceStandbyToPrimaryAsync(state.Version, _lastVersion, token);
            _lastVersion = state.Version;
            // Each primary version is verified once, because _lastConfirmedVersion only grows.
            if (state.Phase == "primary" && state.Version > _lastConfirmedVersion)
            {
                await _store.VerifyPrimaryRotationAsync(state.Version, token);
                _lastConfirmedVersion = state.Version;
            }
        }
        finally { _gate.Release(); }
    }

    private async Task<GatewayPqRotationState> ReadPairedStateAsync(CancellationToken token)
    {
        // The store receives the last seen version as its baseline, and _lastVersion then follows
        // whatever version it returned.
        var state = await _store.LoadStateAtVersionAsync(_lastVersion, token);
        _lastVersion = state.Version;
        return state;
    }

    private void RecordActiveVersion(GatewayPqRotationState state)
    {
        // Only states whose phase equals StringTable.Text114() are recorded. The lock makes
        // read-compare-write atomic because callbacks run outside _gate. For example, with 5
        // recorded and state version 3, the value stays 5.
        if (state.Phase != StringTable.Text114()) return;
        lock (_versionGate)
            Volatile.Write(ref _lastActiveVersion,
                          Math.Max(_lastActiveVersion, state.Version));
    }
    public void Dispose() { _activationCancellation.Dispose(); _gate.Dispose(); }

    private GatewayRotationStore _store;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _versionGate = new();
    private CancellationTokenSource _activationCancellation = new();
    /// <summary>
    /// Holds -1 until a lease callback records a version.
    /// </summary>
    private long _lastActiveVersion = -1;
    /// <summary>
    /// Last version seen under _gate, passed to the store as the expected baseline.
    /// </summary>
    private long _lastVersion;
    private long _lastConfirmedVersion;
}
