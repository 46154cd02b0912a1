using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BriviRa;
using Gateway;

internal sealed partial class GatewayOutboundService(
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
    /// <summary>
    /// Accepts loopback clients until stopped and runs at most maximumConcurrentTunnels at once. On
    /// exit it waits for every tunnel, then rethrows the loop failure with its original stack.
    /// </summary>
    public async Task RunAsync(CancellationToken stopping)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        using var listener = new TcpListener(IPAddress.Loopback, settings.ListenPort);
        // The pending-connection backlog is capped at the tunnel limit too.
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
                        // Awaiting a finished tunnel rethrows its fault. That ends the accept
                        // loop, and the fault is rethrown after shutdown.
                        foreach (var task in finished) { tunnels.Remove(task); await task; }
                        // At the limit the new client is disposed in finally, not queued.
                        if (tunnels.Count < maximumConcurrentTunnels)
                        {
                            tunnels.Add(RunOne(local, linked.Token));
                            // RunOne now owns the client, so clearing it stops finally from
                            // disposing it.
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
        // Cancel after stopping the listener so running tunnels end and WhenAll can complete.
        await linked.CancelAsync();
        await Task.WhenAll(tunnels);
        if (failure is not null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw(); }
    }

    /// <summary>
    /// The key is the table prefix plus the uppercase hex SHA-256 of the decoded SPKI bytes.
    /// </summary>
    private bool IsBlacklisted(string request) => blacklist.Contains(App.Strings.StringTable.Text52() + Convert.ToHexString(SHA256.HashData(SpkiDecoder.DecodeBase64Spki(request))));

    private static async Task WriteWithTimeout(NetworkStream stream, byte[] response, CancellationToken stopping)
    {
        if (stopping.IsCancellationRequested) { return; }
        using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        // Errors, timeout and cancellation are swallowed, so a stalled or closed peer holds the
        // caller for one second at most.
        writeTimeout.CancelAfter(TimeSpan.FromSeconds(1));
        try { await stream.WriteAsync(response, writeTimeout.Token); }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }
}
