/*
 * Runs a loopback HTTP CONNECT proxy that carries each client over a secure tunnel to a remote
 * peer. RunAsync accepts local TCP clients, caps how many tunnels run at once and tracks their
 * tasks. RunOne reads the CONNECT authority and maps it to a configured route. It then checks
 * outgoing admission, an identity session and the blacklist before it connects a carrier and
 * channel. Only after the peer has opened the route does it answer 200 and relay bytes. On
 * shutdown, cancellation stops every tunnel and all of them are awaited before any listener
 * failure is rethrown.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BriviRa;
using BriviRa.Gateway;
using Gateway;

internal sealed class GatewayOutboundService(
    GatewayOutboundSettings settings,
    string exchangeSocket,
    Func<CancellationToken, Task<AuthenticationSession>> openIdentity,
    BlacklistStore blacklist,
    int maximumConcurrentTunnels,
    TimeSpan timeout,
    string helper,
    Func<CancellationToken, CancellationTokenSource> enterOutgoing,
    GatewayPrivatePeerState peerStates)
{
    public async Task RunAsync(CancellationToken stopping)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        using var listener = new TcpListener(IPAddress.Loopback, settings.ListenPort);
        // The accept backlog is set to the same value as the tunnel limit.
        listener.Start(maximumConcurrentTunnels);
        var tunnels = new HashSet<Task>();
        Exception? failure = null;
        try
        {
            try
            {
                while (!linked.IsCancellationRequested)
                {
                    var local = await listener.AcceptTcpClientAsync(linked.Token);
                    try
                    {
                        var finished = tunnels.Where(task => task.IsCompleted).ToArray();
                        // Awaiting a finished task rethrows any unrecoverable error from RunOne,
                        // which ends the accept loop through the outer catch.
                        foreach (var task in finished) { tunnels.Remove(task); await task; }
                        // At the limit the client gets no response and is closed by the finally;
                        // with a limit of 4 and four live tunnels, a fifth connection is dropped.
                        if (tunnels.Count < maximumConcurrentTunnels)
                        {
                            tunnels.Add(RunOne(local, linked.Token));
                            // RunOne now owns the client, so the finally must not dispose it.
                            local = null;
                        }
                    }
                    finally { local?.Dispose(); }
                }
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
        }
        catch (Exception exception) { failure = exception; }
        listener.Stop();
        // Cancelling ends every running tunnel, and WhenAll waits for them to finish before any
        // saved failure is rethrown.
        await linked.CancelAsync();
        await Task.WhenAll(tunnels);
        // Rethrows with the failure's original stack trace.
        if (failure is not null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw(); }
    }

    private static readonly byte[] Established = "HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray();
    private static readonly byte[] Forbidden = "HTTP/1.1 403 Forbidden\r\nConnection: close\r\n\r\n"u8.ToArray();
    private static readonly byte[] NotFound = "HTTP/1.1 404 Not Found\r\nConnection: close\r\n\r\n"u8.ToArray();
    private static readonly byte[] Unavailable = "HTTP/1.1 503 Service Unavailable\r\nConnection: close\r\n\r\n"u8.ToArray();
    private static readonly byte[] BadGateway = "HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\n\r\n"u8.ToArray();

    /// <summary>
    /// One CONNECT client: the route named by its authority, the peer pinned to the route's or
    /// the partner's current identity, and the 200 only once the peer has opened the route.
    /// Errors before the 200 get an HTTP error status; recoverable errors end only this client.
    /// </summary>
    private async Task RunOne(TcpClient local, CancellationToken stopping)
    {
        using var client = local;
        var stream = client.GetStream();
        var established = false;
        try
        {
            string authority;
            using (var request = CancellationTokenSource.CreateLinkedTokenSource(stopping))
            {
                // A client that never finishes its headers is cut off after the timeout.
                request.CancelAfter(timeout);
                authority = await GatewayConnectRequest.ReadRequestHeadersAsync(stream, request.Token);
            }
            // A null authority ends the client with no response.
            if (authority is null) { return; }
            if (!settings.Routes.TryGetValue(authority, out var route)) { await WriteWithTimeout(stream, NotFound, stopping); return; }
            using var outgoing = enterOutgoing(stopping);
            // A null source from enterOutgoing means outgoing tunnels are refused.
            if (outgoing is null) { await WriteWithTimeout(stream, Forbidden, stopping); return; }
            using var identity = await openIdentity(outgoing.Token);
            if (identity is null) { await WriteWithTimeout(stream, Unavailable, stopping); return; }
            // Connecting stops if the identity session ends or the timeout passes.
            using var connecting = CancellationTokenSource.CreateLinkedTokenSource(identity.Token);
            connecting.CancelAfter(timeout);
            // Without peer state, the route's configured identity is expected; otherwise the
            // partner's current identity is resolved.
            var expected = peerStates is null ? route.PeerIdentity : await peerStates.ResolveRouteOriginAsync(route, connecting.Token);
            // The blacklist is checked before any network connection is made.
            if (IsBlacklisted(expected)) { await WriteWithTimeout(stream, Forbidden, stopping); return; }
            using var carrier = await GatewayOutboundTransport.ConnectAsync(route.Quic, route.Wss, route.Tcp, helper, timeout, connecting.Token);
            await using var channel = await GatewayPqChannel.ConnectAsync(carrier.Socket, helper, exchangeSocket, identity.Identity, expected, false, connecting.Token);
            // The key is released once the handshake has used it; the session stays open until the
            // tunnel ends.
            identity.Identity.Dispose();
            await GatewaySecureTunnel.OpenRouteAsync(channel.Stream, route.Route, connecting.Token);
            await stream.WriteAsync(Established, connecting.Token);
            // After the 200 the stream belongs to the tunnel, so the catch must not write a 502.
            established = true;
            identity.NotifyAuthenticated();
            // The relay runs under the session token, not the connect timeout.
            await GatewaySecureTunnel.RunTunnelAsync(channel, client, timeout, identity.Token);
            await carrier.CloseAsync(timeout, stopping);
        }
        catch (Exception exception) when (GatewaySecureTunnel.IsRecoverableError(exception))
        {
            // Unrecoverable exceptions escape and surface in RunAsync when this task is awaited.
            if (!established) { await WriteWithTimeout(stream, BadGateway, stopping); }
        }
    }

    /// <summary>
    /// The blacklist key is a fixed prefix plus the uppercase hex SHA-256 of the SPKI decoded from
    /// the base64 identity.
    /// </summary>
    private bool IsBlacklisted(string peerIdentity) => blacklist.Contains(App.Strings.StringTable.Text52() + Convert.ToHexString(SHA256.HashData(SpkiDecoder.DecodeBase64Spki(peerIdentity))));

    /// <summary>
    /// Writes an error status as a best effort: the write is skipped once stopping, limited to one
    /// second, and any write failure is swallowed.
    /// </summary>
    private static async Task WriteWithTimeout(NetworkStream stream, byte[] response, CancellationToken stopping)
    {
        if (stopping.IsCancellationRequested) { return; }
        using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        writeTimeout.CancelAfter(TimeSpan.FromSeconds(1));
        try { await stream.WriteAsync(response, writeTimeout.Token); }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
