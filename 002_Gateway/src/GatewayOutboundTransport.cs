/*
 * Opens an outbound tunnel by trying the configured endpoints in a fixed order (quic, wss, tls),
 * each through an external helper process whose stdin and stdout form the byte stream.
 * ConnectAsync checks the arguments and gives each endpoint its own time limit. ConnectOneAsync
 * starts the helper with a per-scheme command, waits for its one-byte status, and layers a
 * WebSocket over the pipe stream: an HTTP/1.1 upgrade for wss, direct framing otherwise. The
 * returned OutboundCarrier owns both the socket and the helper stream, and disposing it kills the
 * helper.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;

internal static class GatewayOutboundTransport
{
    /// <summary>
    /// Deriving from IOException keeps it an I/O failure to outside callers; inside ConnectAsync
    /// only this type and cancellation move on to the next endpoint, while errors such as
    /// AuthenticationException or InvalidDataException end the whole attempt.
    /// </summary>
    private sealed class TransportException(string message, Exception? inner = null)
        : IOException(message, inner);

    internal sealed class OutboundCarrier : IDisposable
    {
        private readonly QuicPipeStream? _quicTransport;
        public OutboundCarrier(WebSocket socket, QuicPipeStream transport)
        {
            _quicTransport = transport; Socket = socket;
        }
        public WebSocket Socket { get; }

        /// <summary>
        /// Ends the helper's stdin, then waits for the helper to exit, with both steps sharing one
        /// deadline counted from the call; a non-zero exit code raises IOException. Nothing is
        /// disposed here, so Dispose is still needed afterwards.
        /// </summary>
        public async Task CloseAsync(TimeSpan timeout, CancellationToken token)
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutSource.CancelAfter(timeout);
            await _quicTransport!.DisposeInputAsync().AsTask().WaitAsync(timeoutSource.Token);
            await _quicTransport.WaitForHelperExitAsync(timeoutSource.Token);
        }

        public void Dispose()
        {
            // The socket goes first, and the finally makes sure the helper stream and process are
            // torn down even if disposing the socket throws.
            try{Socket.Dispose();} finally {_quicTransport!.Dispose();}
        }
    }

    public static async Task<OutboundCarrier> ConnectAsync(
        Uri? quic,
        Uri? wss,
        Uri? tcp,
        string? quicHelper,
        TimeSpan perTransportTimeout,
        CancellationToken stopping)
    {
        // Null endpoints are skipped; a given endpoint must match its scheme exactly, with wss
        // carrying the fixed tunnel path and the other two carrying none.
        ValidateEndpoint(quic, "quic", "");
        ValidateEndpoint(wss, "wss", "/brivira/v1/tunnel");
        ValidateEndpoint(tcp, "tls", "");
        if (quic == null && wss == null && tcp == null)
            throw new ArgumentException("At least one outbound transport endpoint is required.");
        // A null helper passes here and only fails later, once per endpoint, as a
        // TransportException, so the caller ends up with the final IOException.
        if (quicHelper != null && !Path.IsPathFullyQualified(quicHelper))
            throw new ArgumentException("The transport helper path must be absolute.", nameof(quicHelper));
        if (perTransportTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(perTransportTimeout));

        Exception? lastError = null;
        // The first endpoint that connects wins, so quic is preferred over wss, and wss over tls.
        foreach (var endpoint in new[] { quic, wss, tcp })
        {
            if (endpoint == null) continue;
            stopping.ThrowIfCancellationRequested();
            // Linked to stopping, so either the caller or this endpoint's own limit cancels the
            // attempt; a fresh source is made for each endpoint.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            timeout.CancelAfter(perTransportTimeout);
            try
            {
                var carrier = await ConnectOneAsync(endpoint, quicHelper, timeout.Token);
                // A carrier that completes after the per-transport limit has fired is disposed,
                // and its cancellation is thrown instead of returning the carrier, so the next
                // transport is tried.
                if (!timeout.IsCancellationRequested) return carrier;
                carrier.Dispose();
                timeout.Token.ThrowIfCancellationRequested();
            }
            catch (Exception ex) when (ex is TransportException or OperationCanceledException) {
                // A transport that fails or runs out its own time gives way to the next. When the
                // caller's token has fired, cancellation takes precedence over recording the failure.
                stopping.ThrowIfCancellationRequested();
                // Only the last failure is kept. For example, if quic times out and then wss
                // reports peer unavailable, the final IOException wraps the wss
                // TransportException.
                lastError = ex;
            }
        }

        stopping.ThrowIfCancellationRequested();
        // Reached only when every configured endpoint failed with a TransportException or its own
        // timeout.
        throw new IOException("No configured outbound transport is reachable.", lastError);
    }
    private static async Task<OutboundCarrier> ConnectOneAsync(Uri endpoint, string? quicHelper, CancellationToken token)
    {
        // Maps the scheme to the helper's command word; the default arm is reached only for a
        // scheme other than the three validated ones.
        var innerTransport = endpoint.Scheme switch { "quic" => "dial-inner", "wss" => "dial-wss", "tls" => "dial-tcp",
            _ => throw new InvalidOperationException("Unknown outbound transport.") };
        var transport = await ConnectTunnelTransportAsync(endpoint, quicHelper,
            innerTransport, token);
        try
        {
            // Only wss sends an HTTP upgrade over the helper stream; for quic and tls the stream
            // is treated as already carrying WebSocket frames.
            WebSocket socket = endpoint.Scheme == "wss"
                ? await CreateClientSocketAsync(endpoint, transport, token)
                : CreateClientSocket(transport);
            return new OutboundCarrier(socket, transport);
        }
        catch
        {
            // Disposing the transport kills the helper, so a failed socket setup leaves no process
            // running.
            transport.Dispose();
            throw;
        }
    }
    private static async Task<QuicPipeStream> ConnectTunnelTransportAsync(
        Uri endpoint, string? helper, string command, CancellationToken token)
    {
        // This is checked for each endpoint, so a missing helper counts as an ordinary
        // per-transport failure rather than an argument error.
        if (helper == null) throw new TransportException("No transport helper is installed.");
        var info = new ProcessStartInfo(helper)
        {
            UseShellExecute=false, CreateNoWindow=true,
            RedirectStandardInput=true, RedirectStandardOutput=true,
            RedirectStandardError=true
        };
        // ArgumentList passes the command, the endpoint as formatted by FormatEndpoint, and the
        // IDN host as three separate arguments, with no quoting of its own.
        info.ArgumentList.Add(command); info.ArgumentList.Add(FormatEndpoint(endpoint));
        info.ArgumentList.Add(endpoint.IdnHost);
        Process process;
        // A null result raises a plain IOException, and start errors other than the two not-found
        // codes are not wrapped; either way ConnectAsync is aborted instead of moving on.
        try {process = Process.Start(info) ?? throw new IOException("Could not start the transport helper.");}
        catch (Win32Exception ex) when (ex.NativeErrorCode is 2 or 3)
        {throw new TransportException("The transport helper could not be found.", ex);}
        QuicPipeStream? transport = null;
        try
        {
        transport = new QuicPipeStream(process);
        // Before any tunnel data the helper sends one status byte: 0 hands back the stream, 1 lets
        // the next endpoint be tried, 2 aborts the whole connect, and any other value is invalid
        // data.
        var status = new byte[1];
        // WaitAsync(token) ends the wait when the per-transport limit fires, even if the pipe read
        // itself does not observe the token.
        int read = await transport.ReadAsync(status.AsMemory(), token).AsTask().WaitAsync(token);
        if (read != 1) throw new InvalidDataException("The transport helper ended before reporting its status.");
        return status[0] switch
        {
            0 => transport,
            1 => throw new TransportException(
                $"The {endpoint.Scheme} peer is unavailable."),
            2 => throw new AuthenticationException(
                $"The transport helper rejected the authenticated {endpoint.Scheme} connection."),
            _ => throw new InvalidDataException("The transport helper returned an invalid status.")
        };
        }
        catch {
            // Once the stream wraps the process, its Dispose kills the helper and releases the
            // process; before that point, the same is done here directly.
            if (transport is not null) {
                transport.Dispose();
            } else {
                try {StopHelper(process);} finally {process.Dispose();}
            }
            throw;
        }
    }
    /// <summary>
    /// Reads come from the helper's stdout and writes go to its stdin, with a flush after every
    /// write; stderr is always consumed in the background.
    /// </summary>
    internal sealed class QuicPipeStream : Stream
    {
        private readonly Process _process;
        private readonly Stream _input, _output, _error;
        /// <summary>
        /// Set only when requireCloseNotify is true; an end-of-stream read then succeeds only if
        /// the helper printed the marker line on stderr.
        /// </summary>
        private readonly Task<bool>? _closeNotify;
        /// <summary>
        /// Used with Interlocked.Exchange, so teardown runs once even under repeated or concurrent
        /// Dispose calls.
        /// </summary>
        private int _disposed;
        public QuicPipeStream(Process process, bool requireCloseNotify = false)
        {
            _process=process; _input=process.StandardInput.BaseStream;
            _output=process.StandardOutput.BaseStream;
            _error=process.StandardError.BaseStream;
            if (requireCloseNotify) _closeNotify = WaitForCloseNotifyAsync(_error);
            else DrainError(_error);
        }
        public override bool CanRead => _output.CanRead; public override bool CanSeek => false;
        public override bool CanWrite => _input.CanWrite; public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => _input.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => _input.FlushAsync(cancellationToken);
        /// <summary>
        /// Closing stdin tells the helper that outbound data has ended, while stdout can still be
        /// read.
        /// </summary>
        public ValueTask DisposeInputAsync() => _input.DisposeAsync();
        public async Task WaitForHelperExitAsync(CancellationToken token) {
            await _process.WaitForExitAsync(token);
            if (_process.ExitCode != 0) throw new IOException("Помощник Gateway завершил TLS-поток с ошибкой.");
        }
        private async Task EnsureCloseNotifyAsync(CancellationToken token) {
            if (_closeNotify is not null && !await _closeNotify.WaitAsync(token)) throw new IOException(
                "TLS-поток оборвался без подтверждённого close_notify.");
        }
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            var count=_output.Read(buffer);
            // A zero-byte read into a non-empty buffer means stdout ended; reads into an empty
            // buffer never trigger the check. The synchronous path blocks on the close_notify
            // task.
            if (count==0 && !buffer.IsEmpty) EnsureCloseNotifyAsync(CancellationToken.None).GetAwaiter().GetResult();
            return count;
        }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var count=await _output.ReadAsync(buffer, cancellationToken);
            if (count==0 && !buffer.IsEmpty) await EnsureCloseNotifyAsync(cancellationToken);
            return count;
        }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer) { _input.Write(buffer); _input.Flush(); }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) {
            await _input.WriteAsync(buffer, cancellationToken);
            await _input.FlushAsync(cancellationToken); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) {
            // Exchange returns the previous value, so only the first caller sees 0 and runs the
            // teardown.
            if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0) {
                // The helper is killed before its pipes close, and the nested finally blocks make
                // sure each stream close and the process disposal run even if an earlier step
                // throws.
                try {StopHelper(_process);} finally {
                    try {CloseStream(_input);CloseStream(_output);CloseStream(_error);} finally {_process.Dispose();}
                }
            }
            base.Dispose(disposing);
        }

        private static async Task DrainError(Stream stream) {
            // Copies stderr into Stream.Null until it ends; I/O and disposed errors raised by
            // teardown are swallowed so the background task does not fault.
            try {await stream.CopyToAsync(Null);}
            catch (Exception error) when (error is IOException or ObjectDisposedException) {}
        }

        // Drain stderr and watch for the helper's close_notify marker line.
        private static async Task<bool> WaitForCloseNotifyAsync(Stream stream)
        {
            // leaveOpen leaves stderr to be closed by Dispose rather than by the reader. Reading
            // stops at the first exact marker line.
            using var reader = new StreamReader(stream, leaveOpen: true);
            try
            {
                while (await reader.ReadLineAsync() is { } line)
                    if (line == "BRIVIRA_TLS_CLOSE_NOTIFY") return true;
                return false;
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
                return false;
            }
        }
        private static void CloseStream(Stream stream) {
            try {stream.Dispose();} catch (IOException) {}
        }
    }

    private static Task<WebSocket> CreateClientSocketAsync(Uri endpoint, Stream stream, CancellationToken token)
    {
        // The ws scheme makes ClientWebSocket send a plain upgrade over the supplied stream;
        // setting Port explicitly keeps the endpoint's port instead of a scheme default.
        var innerEndpoint = new UriBuilder(endpoint){Scheme="ws",Port=endpoint.Port}.Uri;
        // The single helper stream can be handed out only once, so any second connect attempt by
        // the handler is refused.
        int streamClaimed = 0;
        // Redirects, cookies and proxies are off, so the request can only use the ConnectCallback
        // stream.
        var handler = new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false,UseProxy=false,
            ConnectCallback=(request,cancellation) => {
                cancellation.ThrowIfCancellationRequested();
                var host = request.DnsEndPoint.Host;
                // The requested host must equal the endpoint's IDN host, or for IPv6 endpoints its
                // Host form, and the port must match; any mismatch or a second claim throws
                // AuthenticationException.
                bool sameHost = string.Equals(host, endpoint.IdnHost, StringComparison.OrdinalIgnoreCase) ||
                    (endpoint.HostNameType == UriHostNameType.IPv6 && string.Equals(host, endpoint.Host, StringComparison.OrdinalIgnoreCase));
                if (!sameHost || request.DnsEndPoint.Port != endpoint.Port ||
                    Interlocked.Exchange(ref streamClaimed, 1) != 0) throw new AuthenticationException(
                    "The WSS upgrade cannot change its authenticated connection.");
                return ValueTask.FromResult(stream);
            }};
        return Connect(handler);
        async Task<WebSocket> Connect(HttpMessageHandler handler) {
            using var invoker=new HttpMessageInvoker(handler);
            var socket=new ClientWebSocket();
            try {
                socket.Options.HttpVersion=System.Net.HttpVersion.Version11;
                // An exact HTTP/1.1 request keeps the handshake to the classic Upgrade exchange.
                socket.Options.HttpVersionPolicy=HttpVersionPolicy.RequestVersionExact;
                // WaitAsync(token) bounds the whole handshake by the per-transport limit.
                await socket.ConnectAsync(innerEndpoint,invoker,token).WaitAsync(token);
                return socket;
            } catch {
                socket.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Client-side framing directly on the stream, with no HTTP handshake, no subprotocol and
    /// keep-alive pings turned off by the infinite interval.
    /// </summary>
    private static WebSocket CreateClientSocket(Stream stream) =>
        WebSocket.CreateFromStream(stream,false,null,Timeout.InfiniteTimeSpan);

    private static void ValidateEndpoint(Uri? endpoint, string scheme, string path)
    {
        if (endpoint is null) return;
        // Rejects relative URIs, a wrong scheme, a non-positive port, hosts containing '%', and
        // other host types. The original text must then exactly equal the canonical form rebuilt
        // from the scheme, a table separator, FormatEndpoint and the required path, so any query,
        // fragment, user info or other spelling fails.
        bool invalid = !endpoint.IsAbsoluteUri || endpoint.Scheme != scheme || endpoint.Port <= 0 ||endpoint.IdnHost.Contains('%') ||
            endpoint.HostNameType is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6) ||
            !string.Equals(endpoint.OriginalString, scheme + StringTable.Text64() + FormatEndpoint(endpoint) + path, StringComparison.Ordinal);
        if (invalid) throw new ArgumentException($"{StringTable.Text68()}{scheme}{StringTable.Text69()}{path}{StringTable.Text37()}",StringTable.Text70());
    }

    private static string FormatEndpoint(Uri endpoint) {
        // IPv6 hosts are wrapped in two table strings before being joined with the port.
        var host=endpoint.HostNameType==UriHostNameType.IPv6 ? StringTable.Text15() + endpoint.IdnHost + StringTable.Text16() : endpoint.IdnHost;
        // Invariant formatting keeps the port digits independent of the current culture.
        return FormattableString.Invariant(FormattableStringFactory.Create(StringTable.Text0(), host, endpoint.Port));
    }

    private static void StopHelper(Process process) {
        // An InvalidOperationException is ignored, and a Win32Exception only when the process
        // exited between the HasExited check and Kill.
        try {if (!process.HasExited) process.Kill();}
        catch (InvalidOperationException) {}
        catch (Win32Exception) when (process.HasExited) {}
    }
}
