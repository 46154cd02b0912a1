/*
 * Starts up to three inbound listeners from one certificate and key: an HTTPS forwarder that sends
 * the tunnel path to the exchange's Unix socket, a TCP listener that runs TLS itself, and a Unix
 * socket that receives QUIC streams passed on by the helper process. ServeAsync binds all of them
 * before it completes ready. It then runs one bounded accept loop for TCP and one for the bridge
 * socket. Each connection from those loops becomes a WebSocket that is handed to the inbound
 * tunnel. Everything created lives only for one ServeAsync call, and its finally block stops the
 * listeners, disposes the helper, deletes the bridge socket file and then disposes the
 * certificate.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Yarp.ReverseProxy.Forwarder;

namespace Gateway;

/// <summary>
/// The gateway's own network listeners (WSS, TLS and, through the helper, QUIC) and the private
/// Unix sockets that its web hosts and channel bridges bind beside the configured socket.
/// </summary>
internal static class GatewayDirectService
{
    /// <summary>
    /// Owner read, write and search only (0700); GetSocketPath refuses a bridges folder whose mode
    /// is anything else.
    /// </summary>
    private const UnixFileMode PrivateDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    /// <summary>
    /// Requests are forwarded only for this exact path and, when publishing is on, KeyStatePath;
    /// every other path gets a 404.
    /// </summary>
    private const string TunnelPath = "/brivira/v1/tunnel";
    private const string KeyStatePath = "/brivira/v1/key-state";

    /// <summary>A fresh socket path on every call, in a private folder beside settingsSocket.</summary>
    public static string GetSocketPath(string settingsSocket)
    {
        // GetFullPath comes first, so a relative settings socket such as "run/settings.sock"
        // resolves against the working directory and gives "<cwd>/run/bridges".
        var directory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsSocket))!, "bridges");
        // Windows has no Unix modes, so the folder is only created there. Elsewhere the mode
        // passed to CreateDirectory applies only when the folder is new, so the returned mode is
        // checked, and an existing folder with other permissions throws instead of being reused.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
        else if (Directory.CreateDirectory(directory, PrivateDirectory).UnixFileMode != PrivateDirectory)
            throw new UnauthorizedAccessException("The bridge socket folder must be private to its owner.");
        // "N" formats the GUID as 32 hex digits with no dashes, and the first 16 of them (64
        // random bits) name the socket. This keeps the path short, because Unix socket paths are
        // limited to roughly a hundred bytes.
        return Path.Combine(directory, Guid.NewGuid().ToString("N")[..16] + ".sock");
    }

    /// <summary>
    /// File.Delete does not throw when the file is already gone, but it does throw when its folder
    /// is missing.
    /// </summary>
    public static void DeleteSocketFile(string path) => File.Delete(path);

    /// <summary>
    /// Binds every configured listener, then signals ready; runs until stopping, then closes the
    /// listeners and waits for the connections they started. A failure before ready faults it.
    /// </summary>
    public static async Task ServeAsync(
        DirectConfig? direct, GatewayWindowsSettings? windows, string helper, string settingsSocket,
        string exchangeSocket, GatewaySecureInbound tunnel, int maximumConcurrentTunnels, TimeSpan timeout,
        bool publishKeyState, TaskCompletionSource ready, CancellationToken stopping)
    {
        // When direct is null, windows must be set, or the null-forgiving access throws; only the
        // direct configuration can supply TCP and QUIC addresses.
        var certificateFile = direct?.CertificateFile ?? windows!.CertificateFile;
        var keyFile = direct?.PrivateKeyFile ?? windows!.PrivateKeyFile;
        var wss = DirectConfig.ParseEndpoint(direct is null ? windows!.WssAddress : direct.WssAddress);
        var tcp = DirectConfig.ParseEndpoint(direct?.TcpAddress);
        var quic = DirectConfig.ParseEndpoint(direct?.QuicAddress);
        // These are declared outside the try so that the finally block can release whatever was
        // created before a failure.
        WebApplication? forwarder = null;
        TcpListener? tls = null;
        Socket? bridge = null;
        string? bridgePath = null;
        GatewayOutboundTransport.QuicPipeStream? quicHelper = null;
        X509Certificate2? certificate = null;
        var loops = new List<Task>();
        try
        {
            try
            {
                // One certificate object serves the HTTPS forwarder and every TLS handshake, so it
                // is disposed last, after the loops and the forwarder have stopped.
                certificate = X509Certificate2.CreateFromPemFile(certificateFile, keyFile);
                if (wss is not null)
                {
                    forwarder = BuildForwarder(wss, certificate, exchangeSocket, publishKeyState, maximumConcurrentTunnels);
                    // StartAsync binds the port, so an address already in use fails here, before
                    // ready is signalled.
                    await forwarder.StartAsync(stopping);
                }
                if (tcp is not null)
                {
                    tls = new TcpListener(tcp);
                    // The backlog equals the tunnel limit; connections wait in it until the accept
                    // loop starts after ready.
                    tls.Start(maximumConcurrentTunnels);
                }
                if (quic is not null)
                {
                    // The helper listens for QUIC and hands each accepted stream to this socket,
                    // prefixed with the client's address.
                    bridgePath = GetSocketPath(settingsSocket);
                    // The socket is bound and listening before the helper starts, so the helper
                    // can connect as soon as it accepts its first stream.
                    bridge = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    bridge.Bind(new UnixDomainSocketEndPoint(bridgePath));
                    bridge.Listen(maximumConcurrentTunnels);
                    // The helper's listen-inner command takes the QUIC endpoint, the certificate
                    // and key files, and the bridge socket path, in that order.
                    quicHelper = GatewayPqChannel.Start(helper, "listen-inner", quic.ToString(), certificateFile, keyFile, bridgePath);
                    using var bind = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                    bind.CancelAfter(timeout);
                    var status = new byte[1];
                    // The helper answers with a single status byte, and 0 means it is bound. A
                    // different byte, or end of stream (a read of 0), fails startup. If the
                    // timeout or stopping fires first, OperationCanceledException reaches the
                    // catch and faults ready.
                    if (await quicHelper.ReadAsync(status, bind.Token) != 1 || status[0] != 0)
                        throw new IOException("The helper could not listen on the QUIC address.");
                }
            }
            catch (Exception exception)
            {
                // The caller waiting on ready sees the same exception this task throws, and the
                // rethrow still runs the cleanup in finally.
                ready.TrySetException(exception);
                throw;
            }
            // Signalled only once every configured listener is bound.
            ready.TrySetResult();
            if (tls is not null)
                loops.Add(AcceptAsync(tls.AcceptTcpClientAsync, client => ServeTlsAsync(client, certificate, tunnel, timeout, stopping), maximumConcurrentTunnels, stopping));
            if (bridge is not null)
                loops.Add(AcceptAsync(bridge.AcceptAsync, socket => ServeBridgedAsync(socket, tunnel, timeout, stopping), maximumConcurrentTunnels, stopping));
            // Parks until stopping; the filter swallows only the cancellation that stopping
            // caused.
            try { await Task.Delay(Timeout.Infinite, stopping); }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
            // Each loop ends when its accept call is cancelled, and it then waits for its own
            // running connections, so this returns only after every tunnel already being served
            // has finished.
            await Task.WhenAll(loops);
        }
        finally
        {
            // Teardown order: stop taking new TCP connections, close the bridge socket, end the
            // helper, remove the socket file, and stop the forwarder with no token so that its
            // shutdown is not cut short.
            tls?.Stop();
            bridge?.Dispose();
            quicHelper?.Dispose();
            if (bridgePath is not null) DeleteSocketFile(bridgePath);
            if (forwarder is not null)
            {
                await forwarder.StopAsync(CancellationToken.None);
                await forwarder.DisposeAsync();
            }
            certificate?.Dispose();
        }
    }

    /// <summary>Past the tunnel limit a new connection is closed at once instead of queued.</summary>
    private static async Task AcceptAsync<T>(
        Func<CancellationToken, ValueTask<T>> accept, Func<T, Task> serve, int maximum, CancellationToken stopping)
        where T : IDisposable
    {
        // Holds only the serve tasks that are in flight, both to enforce the limit and to wait for
        // them at the end.
        var running = new HashSet<Task>();
        try
        {
            while (true)
            {
                // Cancellation by stopping ends the loop quietly. Any other accept failure still
                // waits for the running tasks in finally, then propagates and faults the
                // ServeAsync task.
                var connection = await accept(stopping);
                // Finished tasks are pruned only when a connection arrives. With a maximum of 16
                // and 16 unfinished tasks, the 17th connection is disposed at once.
                running.RemoveWhere(task => task.IsCompleted);
                if (running.Count < maximum) running.Add(serve(connection));
                else connection.Dispose();
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        finally { await Task.WhenAll(running); }
    }

    /// <summary>TLS on TCP, then WebSocket frames straight on the TLS stream.</summary>
    private static async Task ServeTlsAsync(
        TcpClient client, X509Certificate2 certificate, GatewaySecureInbound tunnel, TimeSpan timeout, CancellationToken stopping)
    {
        using (client)
        {
            try
            {
                // Taken from the TCP socket, so it is the address of the direct peer.
                var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                await using var stream = new SslStream(client.GetStream());
                using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(stopping))
                {
                    // The timeout covers only the TLS handshake; the tunnel afterwards is limited
                    // only by stopping.
                    handshake.CancelAfter(timeout);
                    await stream.AuthenticateAsServerAsync(
                        new SslServerAuthenticationOptions { ServerCertificate = certificate }, handshake.Token);
                }
                // There is no HTTP upgrade: WebSocket frames begin right after TLS. The side is
                // server, no subprotocol is set, and keep-alive pings are off.
                using var socket = WebSocket.CreateFromStream(stream, true, null, Timeout.InfiniteTimeSpan);
                await tunnel.ServeSocketAsync(socket, remote, stopping);
            }
            catch (Exception exception) when (GatewaySecureTunnel.IsRecoverableError(exception)) { }
        }
    }

    /// <summary>A stream from the QUIC helper: u16 length and the client's address, then the stream.</summary>
    private static async Task ServeBridgedAsync(
        Socket connection, GatewaySecureInbound tunnel, TimeSpan timeout, CancellationToken stopping)
    {
        // ownsSocket makes this stream close the accepted socket. AcceptAsync disposes only
        // connections that it rejects, so the serve method owns every socket it receives.
        await using var stream = new NetworkStream(connection, ownsSocket: true);
        try
        {
            IPAddress? remote;
            using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(stopping))
            {
                handshake.CancelAfter(timeout);
                var length = new byte[2];
                await stream.ReadExactlyAsync(length, handshake.Token);
                var address = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
                await stream.ReadExactlyAsync(address, handshake.Token);
                if (!IPAddress.TryParse(Encoding.ASCII.GetString(address), out remote))
                    throw new InvalidDataException("The helper sent an invalid client address.");
            }
            // WebSocket frames follow the prefix directly on the same stream.
            using var socket = WebSocket.CreateFromStream(stream, true, null, Timeout.InfiniteTimeSpan);
            await tunnel.ServeSocketAsync(socket, remote, stopping);
        }
        catch (Exception exception) when (GatewaySecureTunnel.IsRecoverableError(exception)) { }
    }

    /// <summary>
    /// HTTPS that forwards the tunnel path (and the key-state path while it is published) to the
    /// exchange's Unix socket, WebSocket upgrades included, with the client's address in
    /// X-Forwarded-For.
    /// </summary>
    private static WebApplication BuildForwarder(
        IPEndPoint endpoint, X509Certificate2 certificate, string exchangeSocket, bool publishKeyState, int maximumConcurrentTunnels)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { EnvironmentName = Environments.Production });
        builder.Logging.ClearProviders();
        // Turning this off lets the Listen call below win over any URLs that come from the
        // environment.
        builder.WebHost.PreferHostingUrls(false);
        builder.WebHost.ConfigureKestrel(options =>
        {
            // An empty configuration with no reload, so Kestrel picks up no endpoints or limits
            // from outside settings.
            options.Configure(new ConfigurationBuilder().Build(), false);
            options.AddServerHeader = false;
            // Caps the number of WebSocket connections at the same limit that the other two
            // listeners use.
            options.Limits.MaxConcurrentUpgradedConnections = maximumConcurrentTunnels;
            options.Listen(endpoint, listen => listen.UseHttps(certificate));
        });
        builder.Services.AddHttpForwarder();
        var app = builder.Build();
        // One invoker is shared by all requests. ConnectCallback always opens the exchange's Unix
        // socket, so the host in the destination prefix below is never dialled. Proxies, redirects
        // and cookies are off so that responses pass through unchanged.
        var invoker = new HttpMessageInvoker(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectCallback = (_, token) => GatewayControlHost.ConnectUnixSocketAsync(exchangeSocket, token)
        });
        var transformer = new ForwardedFor();
        app.Run(async context =>
        {
            // The match is exact and ignores the query string. "/brivira/v1/key-state" gets a 404
            // unless publishKeyState is true.
            if (context.Request.Path != TunnelPath && !(publishKeyState && context.Request.Path == KeyStatePath))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            // The forwarder appends the request path and query to the prefix, so the exchange sees
            // the same path, and upgrade requests stay open as tunnels.
            await context.RequestServices.GetRequiredService<IHttpForwarder>().SendAsync(
                context, "http://localhost/", invoker, ForwarderRequestConfig.Empty, transformer);
        });
        return app;
    }

    /// <summary>Replaces any X-Forwarded-For that the client sent with the client's own address.</summary>
    private sealed class ForwardedFor : HttpTransformer
    {
        public override async ValueTask TransformRequestAsync(
            HttpContext httpContext, HttpRequestMessage proxyRequest, string destinationPrefix, CancellationToken cancellationToken)
        {
            // The base transform copies the client's headers, including any X-Forwarded-For that
            // it sent, so the header is removed only after it runs.
            await base.TransformRequestAsync(httpContext, proxyRequest, destinationPrefix, cancellationToken);
            proxyRequest.Headers.Remove("X-Forwarded-For");
            // RemoteIpAddress is non-null because the forwarder's only listener is an IP endpoint;
            // the header ends up with exactly one value.
            proxyRequest.Headers.TryAddWithoutValidation("X-Forwarded-For", httpContext.Connection.RemoteIpAddress!.ToString());
        }
    }
}
