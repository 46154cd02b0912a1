/*
 * Runs the gateway's command-line entry point. It first checks the argument shape and loads the
 * exchange settings named by environment variables, and it accepts only a standalone setup of a
 * socket plus one loopback TCP route. Next it builds the primary PQ identity store, plus an
 * optional standby rotation store. From there it either runs a one-shot admin command (direction,
 * init, rotation, learning) or serves. Serving starts the tunnel web app, the direction control
 * app and an optional revocation app, then runs background services until the first one ends or
 * shutdown is requested. Every failure becomes one stderr line carrying the exception type and
 * HRESULT, with exit code 1.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BriviRa;
using BriviRa.Audit;
using BriviRa.Exchange;
using BriviRa.Installation;
using BriviRa.Security;
using Gateway;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Threading.Tasks;

/// <summary>
/// Static host for the entry point and its helpers; all state lives in Main's locals and its local
/// functions close over them.
/// </summary>
public class Program
{
    /// <summary>
    /// Returns 0 on success, 2 for an unrecognised argument shape and 1 for any caught failure.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        try
        {
        if (args is [ "--version" ]) { Console.WriteLine(typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion); return 0; }
        // Only these exact argument shapes are accepted; the `_` slots carry a peer report path
        // for compare and a primary key id for revoke, and anything else prints usage and exits 2.
        if (args is not ([ "init" ] or [ "serve" ] or [ "init", "pq" ] or [ "learning", "status" ] or [ "learning", "disable" ] or [ "learning", "fingerprints" ] or [ "learning", "compare", _ ] or
            [ "rotation", "init" or "status" ] or [ "rotation", "revoke", _ ] or [ "direction", "status" ] or [ "direction", "incoming" or "outgoing", "on" or "off" ]))
        {
            Console.Error.WriteLine("Usage: BriviRa.Gateway.dll init [pq] | serve | --version | learning status | learning disable | learning fingerprints | learning compare <peer.json>");
            Console.Error.WriteLine("       BriviRa.Gateway.dll rotation init | rotation status | rotation revoke <primary-key-id>");
            Console.Error.WriteLine("       BriviRa.Gateway.dll direction status | direction <incoming|outgoing> <on|off>");
            return 2;
        }
        GatewayExchangeSettings settings = GatewayExchangeSettings.Load(ResolveRequiredAbsolutePath("BRIVIRA_EXCHANGE_CONFIG"));
        string? socket = settings.SocketPath;
        bool standaloneLoopback = socket is not null && settings.HttpRoutes.Length == 0 && settings.Wan is null && settings.Pull is null && settings.TcpRoutes is [{ UpstreamHost: "127.0.0.1" or "::1" }];
        if (!standaloneLoopback) { throw new InvalidDataException("An absolute socketPath and exactly one loopback TCP route are required."); }
        // The Windows override is read only on Windows, so the variable is ignored on other
        // platforms.
        string? windowsOverridePath = OperatingSystem.IsWindows() ? TryGetOptionalAbsolutePath("BRIVIRA_WINDOWS_CONFIG") : null;
        var windowsConfig = windowsOverridePath is null ? null : Gateway.GatewayWindowsSettings.Parse(windowsOverridePath);
        string? directOverridePath = TryGetOptionalAbsolutePath("BRIVIRA_DIRECT_CONFIG");
        var directConfig = directOverridePath is null ? null : DirectConfig.LoadSettings(directOverridePath);
        // The helper path is taken from the environment variable first, then the direct config,
        // then the default resolver.
        string helper = TryGetOptionalAbsolutePath("BRIVIRA_QUIC_HELPER") ?? directConfig?.QuicHelper ?? GatewayPqChannel.ResolveHelperPath();
        string controlSocket = GatewayDirectionControl.ResolveSocketPath(socket!);
        // Direction commands are answered here, before any vault variables are read, so they work
        // without vault configuration; "status" passes null as the third argument.
        if (args[0] == "direction") { Console.WriteLine(await GatewayDirectionControl.RequestAsync(controlSocket, args[1], args.Length == 3 ? args[2] : null)); return 0; }
        string primaryKeyFile = ResolveRequiredAbsolutePath("BRIVIRA_VAULT_KEY_FILE");
        string scope = GetRequiredEnvironmentValue("BRIVIRA_VAULT_SCOPE");
        var keys = new GatewayPqIdentityStore(ResolveRequiredAbsolutePath("BRIVIRA_VAULT_DB"), settings.SqliteLibrary, primaryKeyFile, scope);
        // The installation directory is the folder holding the database file; rotation state and
        // peer data sit beneath it.
        string installationDirectory = Path.GetDirectoryName(Path.GetFullPath(settings.DatabaseFile))!;
        string rotationDirectory = Path.Combine(installationDirectory, "rotation-pq-v3");
        string announcementPath = Path.Combine(rotationDirectory, "key-state");
        string? standbyIdentity = Environment.GetEnvironmentVariable("BRIVIRA_ROTATION_GATEWAY_ID");
        string? standbyVaultPath = TryGetOptionalAbsolutePath("BRIVIRA_STANDBY_VAULT_KEY_FILE");
        TimeSpan transactionTimeout = TimeSpan.FromSeconds(settings.UpstreamTimeoutSeconds);
        GatewayRotationStore? rotationStore = null;
        // Setting either standby variable makes both mandatory, because the required getters below
        // throw when the other is missing. When neither is set but a rotation folder exists,
        // startup refuses to run without it.
        if (standbyIdentity is not null || standbyVaultPath is not null)
        {
            standbyIdentity = GetRequiredEnvironmentValue("BRIVIRA_ROTATION_GATEWAY_ID");
            standbyVaultPath = ResolveRequiredAbsolutePath("BRIVIRA_STANDBY_VAULT_KEY_FILE");
            // Sharing the primary wrapping file would let one credential open both vaults; paths
            // are compared case-insensitively on Windows only.
            if (string.Equals(standbyVaultPath, primaryKeyFile, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) { throw new InvalidDataException("The standby vault requires its own wrapping credential."); }
            string standbyStorePath = Path.Combine(rotationDirectory, "standby.sqlite");
            // The scope suffix keeps the standby vault's entries separate from the primary's even
            // under the same base scope.
            var standbyKeys = new GatewayPqIdentityStore(standbyStorePath, settings.SqliteLibrary, standbyVaultPath, scope + "-standby-pq-v3");
            // Version 0 is the original primary store; any other version gets its own file and
            // scope, all wrapped by the primary key file. For example, version 3 with scope "gw"
            // gives primary-3.sqlite and scope gw-primary-pq-v3-3.
            GatewayPqIdentityStore IdentityStoreForVersion(long version) => version == 0 ? keys : new GatewayPqIdentityStore(Path.Combine(rotationDirectory, FormattableString.Invariant($"primary-{version}.sqlite")),
                settings.SqliteLibrary, primaryKeyFile, FormattableString.Invariant($"{scope}-primary-pq-v3-{version}"));
            rotationStore = new GatewayRotationStore(announcementPath, standbyIdentity, standbyKeys, IdentityStoreForVersion, GetRotationPauseDuration(), TimeProvider.System, helper);
        }
        else if (Directory.Exists(rotationDirectory) || Directory.Exists(Path.Combine(installationDirectory, "rotation"))) { throw new InvalidOperationException("This Gateway requires its rotation configuration."); }
        using GatewayRotationService? rotation = rotationStore is null ? null : new GatewayRotationService(rotationStore);

        // With rotation configured, a lease comes from the rotation service, which may return
        // null; callers treat that null as "rotation paused". When allowUninitialized is true and
        // no key-state has been announced yet, it falls back to the primary store, wrapped in a
        // session with a linked token source and a no-op release. That source is disposed if
        // loading throws.
        async Task<AuthenticationSession?> GetKeyRotationAsync(CancellationToken token, bool allowUninitialized = false)
        {
            if (rotation is not null && (!allowUninitialized || File.Exists(announcementPath)))
            {
                return await rotation.AcquireLeaseAsync(token);
            }
            var lease = CancellationTokenSource.CreateLinkedTokenSource(token);
            try { return new AuthenticationSession(keys.Load(), lease, () => { }); }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        // The callback opens and immediately disposes the primary keys, so a store that cannot be
        // loaded fails the layout check; it is skipped once rotation has published key-state.
        var state = new StateLayout(installationDirectory, () =>
        {
            if (rotation is null || !File.Exists(announcementPath))
            {
                keys.Load().Dispose();
            }
        });

        // Shared validator for the installation gate: checks the keys for the id, then opens that
        // id's existing replay store without creating it.
        void InitializeInstallation(string directory, Guid installationId)
        {
            state.ValidateKeys(directory, installationId);
            BlacklistStore.OpenExistingExternal(settings.DatabaseFile, settings.SqliteLibrary).OpenReplayStore(installationId, false);
        }

        var routes = new TcpRouteTable(settings.TcpRoutes);
        // The HTTP route table stays empty because the loopback check above allows no HTTP routes.
        var httpRoutes = new HttpRouteTable([]);
        if (args is ["init"] or ["init", "pq"])
        {
            using var journal = state.OpenJournalWriter();
            // One timeout bounds both identity creation and reading the public identity for the
            // printout.
            using var identityTimeout = new CancellationTokenSource(transactionTimeout);
            Task<GatewayPqIdentity> CreateOrLoadIdentityAsync() => keys.CreateOrLoadAsync(token => GatewayPqChannel.GenerateIdentityAsync(helper, token), identityTimeout.Token);
            // "init pq" migrates an existing installation: it opens it, disables learning and
            // creates the PQ identity only while rotation has not yet announced key-state.
            if (args.Length == 2)
            {
                BlacklistStore oldBlacklist = BlacklistStore.OpenExistingExternal(settings.DatabaseFile, settings.SqliteLibrary);
                Guid migrated = state.Gate.OpenExisting((_, id) => oldBlacklist.OpenReplayStore(id, false));
                oldBlacklist.OpenLearningStore(migrated).Disable();
                if (!File.Exists(announcementPath))
                {
                    using var identity = await CreateOrLoadIdentityAsync();
                }
            }
            else
            {
                // Plain init drives the installation gate: recovery is fatal, Ready skips straight
                // to printing the identity, and any other mode prepares or resumes setup.
                var status = state.Gate.GetStartupStatus(InitializeInstallation);
                if (status.Mode == InstallationStartupMode.RecoveryRequired) { throw new InstallationStateException(status.Failure ?? InstallationFailure.StateValidationFailed, "The installation requires recovery or explicit post-quantum identity initialization."); }
                if (status.Mode != InstallationStartupMode.Ready)
                {
                    Guid? setupId = null;
                    // AlreadyReady means another run finished setup first. setupId stays
                    // null, and CompleteSetup still validates the result.
                    try { setupId = status.Mode == InstallationStartupMode.SetupRequired ? state.Gate.PrepareNew() : state.Gate.ResumeSetup(); }
                    catch (InstallationStateException exception) when (exception.Code == InstallationFailure.AlreadyReady) { }
                    // Only when this run obtained a setup id does it create the identity and a new
                    // replay store; the identity is disposed before CompleteSetup revalidates
                    // everything.
                    if (setupId is { } id)
                    {
                        using (await CreateOrLoadIdentityAsync())
                        {
                            BlacklistStore.OpenExternal(settings.DatabaseFile, settings.SqliteLibrary).OpenReplayStore(id, true);
                        }
                    }
                    state.Gate.CompleteSetup(InitializeInstallation);
                }
            }
            // A null lease means rotation is paused, so nothing can be printed.
            using var active = await GetKeyRotationAsync(identityTimeout.Token, true) ?? throw new InvalidOperationException("Gateway key rotation is paused.");
            Console.WriteLine("BRIVIRA_PEER_IDENTITY=" + await GatewayPqChannel.ReadPublicIdentityAsync(helper, active.Identity, identityTimeout.Token));
            return 0;
        }
        // Every non-init command needs a Ready installation; its id is captured so later sessions
        // can detect a swap.
        Guid readyId = state.Gate.OpenExisting(InitializeInstallation);

        // Used per session by the inbound and outbound services: re-opens the gate and rejects a
        // changed installation id before handing out a key lease.
        Task<AuthenticationSession?> GetCheckedKeyRotationAsync(CancellationToken token)
        {
            if (state.Gate.OpenExisting(InitializeInstallation) != readyId)
            {
                throw new InvalidOperationException("The installation changed while the Gateway was running.");
            }
            return GetKeyRotationAsync(token);
        }

        // The revocation socket sits in its own rotation-admin folder next to the main socket.
        string controlDirectory = Path.Combine(Path.GetDirectoryName(socket!)!, "rotation-admin");
        string rotationControlSocket = Path.Combine(controlDirectory, "gateway.sock");
        // Rotation commands need the standby store. "init" reports both identities, "revoke" goes
        // through the running gateway's control socket, and "status" calls AdvanceSigningKeyAsync
        // and prints its result.
        if (args[0] == "rotation")
        {
            if (rotationStore is null || rotation is null) { throw new InvalidOperationException("Configure the standby key vault and Gateway identity first."); }
            using var timeout = new CancellationTokenSource(transactionTimeout);
            if (args is ["rotation", "init"])
            {
                EnsureRotationDirectory(rotationDirectory);
                var result = await rotationStore.LoadStateAsync(timeout.Token);
                // Init is only valid while the state is still in the "primary" phase; any other
                // phase means a rotation is under way.
                if (result.Phase != "primary") { throw new InvalidOperationException("Gateway key rotation is in progress. Use rotation status."); }
                Console.WriteLine("BRIVIRA_PRIMARY_IDENTITY=" + result.ActiveIdentity);
                Console.WriteLine("BRIVIRA_STANDBY_IDENTITY=" + await rotationStore.ReadStandbyFingerprintAsync(timeout.Token));
            }
            else if (args is ["rotation", "revoke", var revokedPrimary])
            {
                // A non-success reply throws HttpRequestException, which the outer handler reports
                // with its status code.
                using var client = GatewayControlHost.CreateHttpClient(rotationControlSocket);
                using var response = await client.PostAsync("/revoke/" + Uri.EscapeDataString(revokedPrimary), null, timeout.Token);
                response.EnsureSuccessStatusCode();
                Console.WriteLine(await response.Content.ReadAsStringAsync(timeout.Token));
            }
            else { Console.WriteLine(await rotation.AdvanceSigningKeyAsync(timeout.Token)); }
            return 0;
        }
        BlacklistStore migratedBlacklist = BlacklistStore.OpenExistingExternal(settings.DatabaseFile, settings.SqliteLibrary);
        // The learning store is bound to the ready installation id.
        LearningStore learning = migratedBlacklist.OpenLearningStore(readyId);
        var fingerprints = new BriviRa.Gateway.GatewayPeerStore(installationDirectory);
        if (args[0] == "learning")
        {
            if (args[1] is "fingerprints" or "compare")
            {
                using var identityTimeout = new CancellationTokenSource(transactionTimeout);
                using var active = await GetKeyRotationAsync(identityTimeout.Token, true) ?? throw new InvalidOperationException("Gateway key rotation is paused.");
                var local = await GatewayPqChannel.ReadPublicIdentityAsync(helper, active.Identity, identityTimeout.Token);
                // Compare reads the peer report through ReadFingerprintReport, which caps it at 16
                // MiB; otherwise the local fingerprint report is printed.
                Console.WriteLine(args is ["learning", "compare", var peerReport] ? fingerprints.Compare(local, ReadFingerprintReport(peerReport)) : fingerprints.Report(local));
                return 0;
            }
            // "disable" returns the status after disabling; "status" only reads it.
            LearningStatus learningStatus = args[1] == "disable" ? learning.Disable() : learning.ReadStatus();
            Console.WriteLine(learningStatus.IsActive ? $"BRIVIRA_LEARNING_ACTIVE expires={learningStatus.ExpiresAtUtc:O}" : "BRIVIRA_LEARNING_DISABLED");
            return 0;
        }

        string trust = settings.TrustFile;
        var exchangeHosts = new TrustRegistry(trust, httpRoutes, routes, null, null, SpkiDecoder.DecodeBase64Spki);
        using var directions = new GatewayDirectionControl(installationDirectory);
        // Signed key-state status needs the WSS listener from either config, and one poll runs
        // before serving so the state is current at startup.
        if (rotation is not null)
        {
            if (directConfig?.WssAddress is null && windowsConfig?.WssAddress is null)
            { throw new InvalidDataException("Key rotation requires the native post-quantum WSS listener for signed status."); }
            using var timeout = new CancellationTokenSource(transactionTimeout);
            await rotation.PollRotationAsync(timeout.Token);
        }
        string? privatePeerStatePath = TryGetOptionalAbsolutePath("BRIVIRA_OUTBOUND_KEY_STATE_CONFIG");
        using var privatePeerState = privatePeerStatePath is null ? null : GatewayPrivatePeerState.Load(privatePeerStatePath, Path.Combine(installationDirectory, "data"), helper);
        // Inbound tunnels take keys through the checked lease function, so a changed installation
        // stops new sessions.
        var tunnel = new GatewaySecureInbound(routes, exchangeHosts, migratedBlacklist, GetCheckedKeyRotationAsync, helper, socket!, state.OpenJournal, transactionTimeout, settings.MaximumConcurrentTunnels, directions.CreateIncomingLink, privatePeerState);
        string? outboundPath = TryGetOptionalAbsolutePath("BRIVIRA_OUTBOUND_CONFIG");
        var outbound = outboundPath is null ? null : new GatewayOutboundService(BriviRa.Gateway.GatewayOutboundSettings.Load(outboundPath), socket!, GetCheckedKeyRotationAsync, migratedBlacklist, settings.MaximumConcurrentTunnels, transactionTimeout, helper, directions.CreateOutgoingLink, privatePeerState);
        // The main exchange app listens on the configured socket; on Windows it can also run as
        // the named service.
        using var controlHost = new SocketWebHost(socket!);
        WebApplicationBuilder builder = controlHost.CreateWebApplicationBuilder();
        builder.Logging.ClearProviders();
        if (OperatingSystem.IsWindows()) { builder.Services.AddWindowsService(options => options.ServiceName = "BriviRaGateway"); }
        WebApplication exchange = builder.Build();
        // The nested try/finally blocks dispose the rotation control app, then the direction
        // control app, then the exchange app, even when startup fails partway.
        try
        {
        exchange.UseWebSockets();
        // Tunnels receive the application-stopping token so they end with the host.
        exchange.MapGet("/brivira/v1/tunnel", context => tunnel.RunAsync(context, exchange.Lifetime.ApplicationStopping));
        // The key-state endpoint exists only with rotation configured.
        if (rotation is not null) { exchange.MapGet("/brivira/v1/key-state", (Func<HttpContext, Task<IResult>>)(context => GetRotationStatusResult(context, rotation))); }
        WebApplication controlService = directions.BuildControlApp(controlSocket);
        try
        {
        WebApplication? rotationControl = rotation is null ? null : BuildRevocationApp(rotation, rotationControlSocket);
        try
        {
        await exchange.StartAsync();
        await controlService.StartAsync();
        if (rotationControl is not null) { await rotationControl.StartAsync(); }
        // This linked source stops background tasks either on host shutdown or from the finally
        // block below.
        using var tunnelStopping = CancellationTokenSource.CreateLinkedTokenSource(exchange.Lifetime.ApplicationStopping);
        var tasks = new List<Task>();
        try
        {
        if (directConfig is not null || windowsConfig is not null)
        {
            // Startup waits until the direct service completes this source; asynchronous
            // continuations keep the service's completion call from running the rest of Main
            // inline.
            var direct = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            tasks.Add(GatewayDirectService.ServeAsync(directConfig, windowsConfig, helper, socket!, controlHost.SocketPath,
                tunnel, settings.MaximumConcurrentTunnels, transactionTimeout, rotation is not null, direct, tunnelStopping.Token));
            await direct.Task;
        }
        if (rotation is not null) { tasks.Add(rotation.RunPollingLoopAsync(tunnelStopping.Token)); }
        if (outbound is not null)
        {
            var task = outbound.RunAsync(tunnelStopping.Token);
            tasks.Add(task);
            // An outbound task that already finished is awaited now, so its exception surfaces
            // before the ready marker is printed.
            if (task.IsCompleted) { await task; }
        }
        // Printed only after the listeners started and the direct service signalled, so
        // supervisors can wait for this line.
        Console.WriteLine("BRIVIRA_GATEWAY_READY");
        // The first task to finish ends serving, even on success; the second await rethrows its
        // exception.
        await await Task.WhenAny(tasks.Append(exchange.WaitForShutdownAsync()));
        }
        finally
        {
            // Cancel first so that WhenAll waits for the remaining tasks to stop rather than hang;
            // their exceptions then propagate.
            await tunnelStopping.CancelAsync();
            await Task.WhenAll(tasks);
        }
        return 0;
        }
        finally { await (rotationControl?.DisposeAsync() ?? ValueTask.CompletedTask); }
        }
        finally { await controlService.DisposeAsync(); }
        }
        finally { await exchange.DisposeAsync(); }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Only the type name, the HRESULT and a numeric code are printed, never the message.
            // For example, HResult -2146233088 prints as hresult=0x80131500.
            string detail = exception is InstallationStateException installation ? $" installationFailure={(int)installation.Code}" :
                exception is HttpRequestException { StatusCode: { } status } ? $" status={(int)status}" : string.Empty;
            Console.Error.WriteLine($"BRIVIRA_GATEWAY_FAILED type={exception.GetType().Name} hresult=0x{exception.HResult:X8}{detail}"); return 1;
        }
    }

    /// <summary>
    /// Rejects relative paths and any trailing separator; for example, "/etc/brivira/" fails, while
    /// "/a/../b.json" is accepted and normalised to "/b.json".
    /// </summary>
    internal static string ResolveRequiredAbsolutePath(string name)
    {
        string path = GetRequiredEnvironmentValue(name);
        if (!Path.IsPathFullyQualified(path) || Path.EndsInDirectorySeparator(path))
        { throw new ArgumentException($"An absolute file path is required in {name}."); }
        return Path.GetFullPath(path);
    }

    // A variable that is set but not an absolute file path is corruption, never "unset".
    internal static string? TryGetOptionalAbsolutePath(string name) =>
        Environment.GetEnvironmentVariable(name) is null ? null : ResolveRequiredAbsolutePath(name);

    /// <summary>
    /// Whitespace-only values count as missing.
    /// </summary>
    internal static string GetRequiredEnvironmentValue(string name)
    {
        string? value = Environment.GetEnvironmentVariable(name);
        if (value is null || string.IsNullOrWhiteSpace(value))
        { throw new ArgumentException($"A value is required in {name}."); }
        return value;
    }

    /// <summary>
    /// The buffer is one byte larger than 16 MiB, so filling it completely proves the file exceeds
    /// the limit. Decoding throws on invalid UTF-8 instead of substituting characters.
    /// </summary>
    internal static string ReadFingerprintReport(string path)
    {
        using FileStream stream = File.OpenRead(path);
        var bytes = new byte[16 * 1024 * 1024 + 1];
        int count = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        if (count == bytes.Length) { throw new InvalidDataException("The fingerprint report is too large."); }
        return new UTF8Encoding(false, true).GetString(bytes, 0, count);
    }

    /// <summary>
    /// Defaults to 15 minutes when unset. NumberStyles.None rejects signs and whitespace, so "+30",
    /// " 30" and "0" all throw.
    /// </summary>
    internal static TimeSpan GetRotationPauseDuration()
    {
        string? value = Environment.GetEnvironmentVariable("BRIVIRA_ROTATION_PAUSE_SECONDS");
        if (value is null) { return TimeSpan.FromMinutes(15); }
        if (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int seconds) || seconds <= 0)
        { throw new FormatException("BRIVIRA_ROTATION_PAUSE_SECONDS must be a positive whole number of seconds."); }
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Marked no-store so each request triggers AdvanceSigningKeyAsync instead of a cached reply.
    /// </summary>
    internal static async Task<IResult> GetRotationStatusResult(HttpContext context, GatewayRotationService rotation)
    {
        context.Response.Headers.CacheControl = "no-store";
        return Results.Text(await rotation.AdvanceSigningKeyAsync(context.RequestAborted));
    }

    /// <summary>
    /// Builds the app served on the revocation socket; revoking rotates away from the expected key
    /// and then returns the same status text as the key-state endpoint.
    /// </summary>
    internal static WebApplication BuildRevocationApp(GatewayRotationService rotation, string path)
    {
        EnsureRotationDirectory(Path.GetDirectoryName(path)!);
        WebApplicationBuilder builder = GatewayControlHost.CreateBuilder(path);
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        app.MapPost("/revoke/{expectedKey}", async (string expectedKey, HttpContext context) =>
        {
            await rotation.RotateSigningKeyAsync(expectedKey, context.RequestAborted);
            return await GetRotationStatusResult(context, rotation);
        });
        return app;
    }

    /// <summary>
    /// An existing directory keeps its mode, so the check afterwards rejects a reparse point such
    /// as a symlink, or on Unix any mode other than exactly owner read, write and execute.
    /// </summary>
    internal static void EnsureRotationDirectory(string path)
    {
        System.IO.DirectoryInfo directory = OperatingSystem.IsWindows() ? Directory.CreateDirectory(path) : Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint) || (!OperatingSystem.IsWindows() && File.GetUnixFileMode(path) != (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute)))
        { throw new InvalidDataException("The rotation directory must be a physical directory accessible only to its owner."); }
    }
}
