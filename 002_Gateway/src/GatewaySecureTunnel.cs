/*
 * Runs a route-open handshake, then pumps bytes both ways between a local TCP socket and a channel
 * stream. OpenRouteAsync sends a tagged, length-prefixed UTF-8 route name and waits for a one-byte
 * acknowledgement. The receiver reads it with ReadRouteNameAsync and answers with
 * WriteOpenAckAsync. RunTunnelAsync then runs two copy loops under one linked cancellation source,
 * and it terminates the channel if any step fails.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

/// <summary>Moves one negotiated post-quantum byte stream to and from a local socket.</summary>
internal static class GatewaySecureTunnel
{
    private const byte MessageOpen = 0x02;
    private const int MaximumRouteTextBytes = 128;
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static async Task OpenRouteAsync(Stream stream, string route, CancellationToken token)
    {
        ValidateRouteName(route);
        var text = StrictUtf8.GetBytes(route);
        if (text.Length > MaximumRouteTextBytes)
            throw new InvalidDataException("Слишком длинное имя маршрута.");
        // Frame layout is tag, two-byte big-endian length, then text: route "db" becomes 02 00 02
        // 'd' 'b'. The length check above keeps the ushort cast lossless.
        var frame = new byte[3 + text.Length];
        frame[0] = MessageOpen;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(1), (ushort)text.Length);
        text.CopyTo(frame, 3);
        await stream.WriteAsync(frame, token);
        var answer = new byte[1];
        await stream.ReadExactlyAsync(answer, token);
        if (answer[0] != MessageOpen)
            throw new InvalidDataException("Сосед не подтвердил открытие маршрута.");
    }

    internal static async Task<string> ReadRouteNameAsync(Stream stream, CancellationToken token)
    {
        var prefix = new byte[3];
        await stream.ReadExactlyAsync(prefix, token);
        var length = BinaryPrimitives.ReadUInt16BigEndian(prefix.AsSpan(1));
        // The tag and declared length are checked before allocating, so zero or over-128 lengths
        // are refused without reading further.
        if (prefix[0] != MessageOpen || length == 0 || length > MaximumRouteTextBytes)
            throw new InvalidDataException("Недопустимый запрос открытия маршрута.");
        var text = new byte[length];
        await stream.ReadExactlyAsync(text, token);
        // The strict decoder throws on malformed bytes instead of substituting characters, and the
        // name then passes the same validation as on the sending side.
        var route = StrictUtf8.GetString(text);
        ValidateRouteName(route);
        return route;
    }

    internal static ValueTask WriteOpenAckAsync(Stream stream, CancellationToken token)
        => stream.WriteAsync(new[] { MessageOpen }, token);

    internal static void ValidateRouteName(string route)
    {
        // Rejects null, blank, or any name containing a control or whitespace character, such as
        // "a b".
        if (string.IsNullOrWhiteSpace(route)
            || route.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)))
        {
            throw new FormatException(App.Strings.StringTable.Text144());
        }
    }

    internal static async Task RunTunnelAsync(
        GatewayPqChannel channel,
        TcpClient socket,
        TimeSpan timeout,
        CancellationToken token)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        var local = socket.GetStream();
        var localToNetwork = RunUpstreamAsync();
        var networkToLocal = RunDownstreamAsync();
        Exception? abort = null;
        try
        {
            // The outer await rethrows the exception of whichever direction finishes first.
            await await Task.WhenAny(localToNetwork, networkToLocal).WaitAsync(lifetime.Token);
            await Task.WhenAll([localToNetwork, networkToLocal]).WaitAsync(lifetime.Token);
            await channel.WaitForTunnelsAsync(timeout, lifetime.Token);
        }
        catch (Exception error)
        {
            channel.Terminate();
            abort = error;
        }
        finally
        {
            // Cancelling here stops any copy loop still running, after success or failure alike.
            await lifetime.CancelAsync();
        }
        // Both tasks are observed so their faults are consumed; a captured abort is then rethrown
        // with its original stack.
        try { await Task.WhenAll(localToNetwork, networkToLocal); } catch (Exception error) when (IsRecoverableError(error)) { }
        if (abort is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(abort).Throw();

        async Task RunUpstreamAsync()
        {
            await local.CopyToAsync(channel.Stream, lifetime.Token);
            // After local end-of-stream, the channel's sending side is completed.
            await channel.CompleteAsync().AsTask().WaitAsync(lifetime.Token);
        }
        async Task RunDownstreamAsync()
        {
            await channel.Stream.CopyToAsync(local, lifetime.Token);
            // Half-closes the socket so the local peer sees end of data while upstream may still
            // be reading.
            socket.Client.Shutdown(SocketShutdown.Send);
        }
    }

    internal static bool IsRecoverableError(Exception error) => error is IOException or SocketException
        or WebSocketException or HttpRequestException or AuthenticationException or CryptographicException
        or InvalidDataException or ArgumentException or InvalidOperationException or UnauthorizedAccessException
        or FormatException or OperationCanceledException or TimeoutException;
}
