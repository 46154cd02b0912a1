/*
 * Runs an external helper process to do a post-quantum handshake over a WebSocket that is already
 * open, then uses the helper's stdin/stdout as the protected stream. ConnectAsync creates a Unix
 * socket and starts the helper in "auth-inner" mode. It then pumps bytes both ways between the
 * helper's socket connection and the WebSocket, reads the peer's validated key from helper stdout
 * and, if given, checks it against a pinned value. GenerateIdentityAsync and
 * ReadPublicIdentityAsync are one-shot helper runs that use the same status/length framing, read
 * by ReadPayloadAsync. Disposal aborts the carrier, stops both pumps and always deletes the socket
 * file.
 */
using Gateway;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using BriviRa.Security;

/// <summary>
/// Проводит постквантовое рукопожатие через внешний helper поверх уже
/// установленного WebSocket-канала и отдаёт поток helper-а как защищённый канал.
/// </summary>
internal sealed class GatewayPqChannel : IAsyncDisposable
{
    private readonly GatewayOutboundTransport.QuicPipeStream? helper;
    private readonly CancellationTokenSource lifetime;
    private readonly NetworkStream bridge;
    /// <summary>
    /// transport runs the WebSocket→socket direction plus its coordination, and toCarrier is the
    /// socket→WebSocket copy. Both are started in ConnectAsync.
    /// </summary>
    private readonly Task transport, toCarrier;
    private readonly string path;
    private readonly WebSocket carrier;
    private GatewayPqChannel(
        GatewayOutboundTransport.QuicPipeStream helper, CancellationTokenSource lifetime, NetworkStream bridge,
        Task transport, Task toCarrier, string socketPath, WebSocket carrier,
        byte[] peerIdentity)
    {
        this.helper = helper; this.lifetime = lifetime; this.bridge = bridge;
        this.transport = transport; this.toCarrier = toCarrier;
        path = socketPath; this.carrier = carrier;
        // The peer key is held as Base64 of its validated SPKI bytes, the same form used for
        // pinning in ConnectAsync.
        PeerIdentity = Convert.ToBase64String(peerIdentity);
    }
    public Stream Stream => helper!;
    public string PeerIdentity { get; }
    /// <summary>
    /// Closes only the helper's stdin, signalling end of outgoing data. The read side stays usable
    /// until the helper exits.
    /// </summary>
    public ValueTask CompleteAsync() => helper!.DisposeInputAsync();
    /// <summary>
    /// Abrupt stop: it neither awaits the pump tasks nor deletes the socket file, so DisposeAsync
    /// is still needed.
    /// </summary>
    public void Terminate()
    {
        carrier.Abort();
        helper!.Dispose();
    }

    /// <summary>
    /// Succeeds only when both the socket→WebSocket copy and the helper process have finished. If
    /// the timeout or token fires first, it throws a cancellation exception.
    /// </summary>
    public async Task WaitForTunnelsAsync(TimeSpan timeout, CancellationToken token)
    {
        using var completion = CancellationTokenSource.CreateLinkedTokenSource(token);
        completion.CancelAfter(timeout);
        await Task.WhenAll(toCarrier, helper!.WaitForHelperExitAsync(completion.Token)).WaitAsync(completion.Token);
    }

    /// <summary>
    /// For example, Linux on Arm64 gives helper/linux-arm64/brivira-gateway-pq. Any non-Windows,
    /// non-FreeBSD system uses the "linux" prefix, and architectures other than X64, X86 and Arm64
    /// throw.
    /// </summary>
    public static string ResolveHelperPath() => OperatingSystem.IsWindows() ? Path.Combine(AppContext.BaseDirectory, "helper", "brivira-gateway-pq.exe")
        : Path.Combine(AppContext.BaseDirectory, "helper", $"{(OperatingSystem.IsFreeBSD() ? "freebsd" : "linux")}-{RuntimeInformation.ProcessArchitecture switch { Architecture.X64 => "x64", Architecture.X86 => "x86", Architecture.Arm64 => "arm64", _ => throw new PlatformNotSupportedException("Архитектура helper-а не поддерживается.") }}", "brivira-gateway-pq");

    public static async Task<byte[]> GenerateIdentityAsync(string helper, CancellationToken token)
    {
        using var wire = Start(helper, "identity-generate");
        // The helper takes no input for this command, so stdin is closed at once to let it
        // proceed.
        await wire.DisposeInputAsync();
        var identity = await ReadPayloadAsync(wire, GatewayPqIdentity.MaximumKeySize, token);
        // The private key is zeroed if the helper fails after returning it, so a failed run leaves
        // no copy behind.
        try { await wire.WaitForHelperExitAsync(token); return identity; }
        catch { CryptographicOperations.ZeroMemory(identity); throw; }
    }
    public static async Task<string> ReadPublicIdentityAsync(
        string helper, GatewayPqIdentity identity, CancellationToken token)
    {
        using var wire = Start(helper, "identity-public");
        await identity.WriteToAsync(wire, token);
        await wire.DisposeInputAsync();
        var publicIdentity = await ReadIdentityForAuthenticationAsync(wire, token);
        await wire.WaitForHelperExitAsync(token);
        return Convert.ToBase64String(publicIdentity);
    }

    public static async Task<GatewayPqChannel> ConnectAsync(
        WebSocket carrier, string helper, string exchangeSocket,
        GatewayPqIdentity? identity, string? expectedIdentity, bool server,
        CancellationToken token)
    {
        var path = GatewayDirectService.GetSocketPath(exchangeSocket);
        GatewayOutboundTransport.QuicPipeStream? wire = null;
        NetworkStream? bridge = null;
        // Created before the try block so the catch can cancel and dispose it. transport starts as
        // a completed task so cleanup can await it even if forwarding never started.
        var bridgeCancellation = new CancellationTokenSource();
        Task? toCarrier = null, transport = Task.CompletedTask;
        try
        {
            Socket incoming;
            using (var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP))
            {
                // The socket is bound and listening before the helper starts, so the helper's
                // connect to path finds a listener. The backlog of 1 matches the single connection
                // expected.
                listener.Bind(new UnixDomainSocketEndPoint(path));
                listener.Listen(1);
                wire = Start(helper, "auth-inner", server ? "server" : "client", path);
                await identity!.WriteToAsync(wire, token);
                incoming = await listener.AcceptAsync(token);
                bridge = new NetworkStream(incoming, ownsSocket: true);
            }
            var websocket = new GatewayWebSocketStream(carrier);
            // Forwarding must run before the peer identity is read. The handshake messages travel
            // over the WebSocket, so without the pumps the helper would stall and
            // ReadIdentityForAuthenticationAsync would never complete.
            toCarrier = bridge.CopyToAsync(websocket, bridgeCancellation.Token);
            transport = ForwardToCarrierAsync(websocket, bridge, incoming, toCarrier, bridgeCancellation);
            var peerIdentity = await ReadIdentityForAuthenticationAsync(wire, token);
            // A null expectedIdentity turns pinning off, so any key that passes SPKI validation is
            // accepted.
            if (expectedIdentity is not null && !string.Equals(expectedIdentity, Convert.ToBase64String(peerIdentity), StringComparison.Ordinal))
                throw new AuthenticationException("Ключ шлюза не совпал с закреплённым.");
            return new GatewayPqChannel(
                wire, bridgeCancellation, bridge, transport, toCarrier, path,
                carrier, peerIdentity);
        }
        catch
        {
            await DisposeAsync(wire, bridgeCancellation, bridge, transport, path, carrier);
            throw;
        }
    }
    public ValueTask DisposeAsync() => DisposeAsync(helper, lifetime, bridge, transport, path, carrier);

    internal static GatewayOutboundTransport.QuicPipeStream Start(string executable, params string[] arguments)
    {
        var info = new ProcessStartInfo(executable)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // arguments[0] is always the helper command name. Process.Start returning null is turned
        // into an IOException.
        return new GatewayOutboundTransport.QuicPipeStream(Process.Start(info) ?? throw new IOException("Не удалось запустить helper постквантового канала."), arguments[0] == "auth-inner");
    }

    private static async Task<byte[]> ReadPayloadAsync(Stream wire, int maximumSize, CancellationToken token)
    {
        // Frame layout: one status byte that must be 0, then a 16-bit big-endian length, then that
        // many bytes. For example, 00 01 20 means success with a 288-byte payload.
        var header = new byte[3];
        // The extra WaitAsync makes cancellation take effect even if the stream ignores the token.
        await wire.ReadExactlyAsync(header.AsMemory(0, 1), token).AsTask().WaitAsync(token);
        if (header[0] != 0) throw new AuthenticationException("Помощник не завершил операцию с постквантовым ключом.");
        await wire.ReadExactlyAsync(header.AsMemory(1), token).AsTask().WaitAsync(token);
        var size = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1));
        // Sizes of 0 and anything above maximumSize are both rejected before allocating.
        if (size == 0 || size > maximumSize) throw new AuthenticationException("Помощник вернул недопустимый размер ключа.");
        var key = new byte[size];
        try { await wire.ReadExactlyAsync(key, token).AsTask().WaitAsync(token); return key; }
        catch { wire.Dispose(); CryptographicOperations.ZeroMemory(key); throw; }
    }

    private static async Task<byte[]> ReadIdentityForAuthenticationAsync(Stream wire, CancellationToken token)
    {
        var result = await ReadPayloadAsync(wire, SpkiDecoder.MaxEncodedLength, token);
        SpkiDecoder.ValidateSpki(result);
        return result;
    }

    /// <summary>
    /// carrier here is the WebSocket stream, so this copies WebSocket→socket. It waits for
    /// whichever direction ends first, and the double await rethrows that task's fault.
    /// </summary>
    private static async Task ForwardToCarrierAsync(Stream carrier, Stream bridge, Socket bridgeSocket, Task toCarrier, CancellationTokenSource lifetime)
    {
        var transport = CopyUntilClosedAsync(carrier, bridge, bridgeSocket, lifetime.Token);
        try { await await Task.WhenAny(transport, toCarrier); }
        catch
        {
            // Carrier остановить быстрее, чем дождаться зависшего CopyToAsync локального конца.
            await lifetime.CancelAsync();
            await bridge.DisposeAsync();
        }
        await Task.WhenAll(transport, toCarrier);
    }

    private static async Task CopyUntilClosedAsync(Stream carrier, Stream bridge, Socket bridgeSocket, CancellationToken token)
    {
        try { await carrier.CopyToAsync(bridge, token); }
        catch (Exception exception) when (exception is IOException or WebSocketException or SocketException) { /* bridge закрывается выше */ }
        finally
        {
            // Half-closing only the send side gives the helper end-of-stream on its input, while
            // it can still write its remaining output back.
            try { bridgeSocket.Shutdown(SocketShutdown.Send); }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { /* локальный peer уже закрыт */ }
        }
    }

    private static async ValueTask DisposeAsync(
        GatewayOutboundTransport.QuicPipeStream? helper, CancellationTokenSource lifetime, NetworkStream? bridge,
        Task transport, string path, WebSocket carrier)
    {
        using (lifetime)
        {
            try
            {
                try
                {
                    // The carrier is aborted first, so pending WebSocket sends and receives fail
                    // fast before the token is cancelled and the streams are disposed.
                    carrier.Abort();
                    await lifetime.CancelAsync();
                    helper?.Dispose();
                    if (bridge is not null) await bridge.DisposeAsync();
                    // Awaiting transport makes sure both pumps have stopped before the socket file
                    // is removed in the finally block.
                    await transport;
                }
                catch (Exception exception) when (exception is IOException or SocketException or WebSocketException or OperationCanceledException or ObjectDisposedException) { /* канал уже закрыт */ }
            }
            finally { GatewayDirectService.DeleteSocketFile(path); }
        }
    }
}
