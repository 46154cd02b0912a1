/*
 * Runs one gateway process from a fresh private state directory that holds the exchange
 * configuration, a trust file and a vault key. Settings reach the process only through the
 * Environment dictionary, which StartInfo copies each time a process is started, so the Configure
 * methods must be called before RunAsync or ServeAsync. RunAsync runs one-shot commands such as
 * init to completion. ServeAsync keeps a serve process in _serve until StopAsync sends it SIGTERM.
 * EchoServer supplies the upstream for the echo TCP route, and ConnectAsync sends a message
 * through the proxy and reads back what returns.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace BriviRa.Tests;

/// <summary>
/// One gateway as its user runs it: a fresh state directory with the README's sample
/// configuration, the built BriviRa.Gateway.dll started from that directory.
/// </summary>
internal sealed class GatewayNode : IAsyncDisposable
{
    private const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    /// <summary>
    /// Null when no serve process is running, which makes StopAsync a no-op.
    /// </summary>
    private Process? _serve;

    public GatewayNode(int upstreamPort)
    {
        State = TestPaths.PrivateDirectory();
        // Each folder is created with mode 0700; the mode applies because the state directory is
        // new.
        foreach (var folder in new[] { "db", "run", "vault" }) Directory.CreateDirectory(Path.Combine(State, folder), Private);
        // Null values are written as JSON nulls. The only route is the TCP route "echo" to the
        // given upstream port on loopback.
        File.WriteAllText(Path.Combine(State, "exchange.json"), JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["socketPath"] = Path.Combine(State, "run", "exchange.sock"), ["testHttpPort"] = null, ["allowedPeerIp"] = null,
            ["databaseFile"] = Path.Combine(State, "db", "brivira.db"), ["sqliteLibrary"] = TestPaths.Sqlite,
            ["trustFile"] = Path.Combine(State, "trust.json"), ["maximumEnvelopeBytes"] = 65536, ["maximumBodyBytes"] = 65536,
            ["maximumLifetimeSeconds"] = 300, ["allowedClockSkewSeconds"] = 60, ["upstreamTimeoutSeconds"] = 15,
            ["httpRoutes"] = Array.Empty<object>(),
            ["tcpRoutes"] = new[] { new { name = "echo", upstreamHost = "127.0.0.1", upstreamPort } },
            ["maximumConcurrentTunnels"] = 16, ["maximumTunnelHandshakeBytes"] = 4096,
        }));
        // With no peers this writes an empty array, so no peer is trusted until a test calls
        // WriteTrust again.
        WriteTrust();
        WriteSecret("vault/key");
        Environment["BRIVIRA_EXCHANGE_CONFIG"] = Path.Combine(State, "exchange.json");
        Environment["BRIVIRA_VAULT_KEY_FILE"] = Path.Combine(State, "vault", "key");
        Environment["BRIVIRA_VAULT_SCOPE"] = "gateway";
        Environment["BRIVIRA_VAULT_DB"] = Path.Combine(State, "vault", "identity.sqlite");
    }

    public string State { get; }
    public string Database => Path.Combine(State, "db", "brivira.db");
    public string Journal => Path.Combine(State, "db", "journal");
    /// <summary>
    /// A null value removes the variable from the child's environment instead of passing it on.
    /// </summary>
    public Dictionary<string, string?> Environment { get; } = new();
    /// <summary>
    /// Empty until InitAsync reads the identity that init prints.
    /// </summary>
    public string Identity { get; private set; } = "";
    public int WssPort { get; private set; }
    public int TlsPort { get; private set; }
    public int QuicPort { get; private set; }
    public int ProxyPort { get; private set; }

    public static int FreePort()
    {
        // Port 0 asks the OS for a free port. The listener is released on return so that the
        // gateway can bind that port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void WriteSecret(string name)
    {
        var path = Path.Combine(State, name);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
        // Narrowed to owner read and write (0600) after the bytes are written.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>The trust file: each peer a gateway allowed on the echo route.</summary>
    public void WriteTrust(params string[] peers)
    {
        var path = Path.Combine(State, "trust.json");
        File.WriteAllText(path, JsonSerializer.Serialize(peers.Select(peer =>
            new { peerIdentity = peer, role = "gateway", origins = Array.Empty<string>(), name = "peer", tcpRoutes = new[] { "echo" } })));
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public string WriteJson(string name, object value)
    {
        var path = Path.Combine(State, name);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
        return path;
    }

    /// <summary>Direct listeners on free loopback ports, with a fresh self-signed certificate.</summary>
    public void ConfigureDirect()
    {
        // A P-256 key and a self-signed localhost certificate that is valid from a day before now
        // to a day after, so small clock differences do not matter.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Path.Combine(State, "cert.pem"), certificate.ExportCertificatePem());
        File.WriteAllText(Path.Combine(State, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        (WssPort, TlsPort, QuicPort) = (FreePort(), FreePort(), FreePort());
        Environment["BRIVIRA_DIRECT_CONFIG"] = WriteJson("direct.json", new
        {
            certificateFile = Path.Combine(State, "cert.pem"), privateKeyFile = Path.Combine(State, "key.pem"),
            wssAddress = $"127.0.0.1:{WssPort}", tcpAddress = $"127.0.0.1:{TlsPort}", quicAddress = $"127.0.0.1:{QuicPort}",
        });
    }

    /// <summary>The CONNECT proxy: each route (authority, transports, pinned peer) to the peer's echo route.</summary>
    public void ConfigureOutbound(params (string Authority, string? Quic, string? Wss, string? Tcp, string Peer)[] routes)
    {
        ProxyPort = FreePort();
        // A transport that is null in the tuple is written as a JSON null, and every route maps to
        // the peer's echo route.
        Environment["BRIVIRA_OUTBOUND_CONFIG"] = WriteJson("outbound.json", new
        {
            listenPort = ProxyPort,
            routes = routes.Select(route => new { authority = route.Authority, route = "echo", quic = route.Quic, wss = route.Wss, tcp = route.Tcp, peerIdentity = route.Peer }),
        });
    }

    public void ConfigureRotation(string gatewayId, int pauseSeconds)
    {
        // A second 32-byte vault key for the standby identity.
        WriteSecret("vault/standby");
        Environment["BRIVIRA_ROTATION_GATEWAY_ID"] = gatewayId;
        Environment["BRIVIRA_STANDBY_VAULT_KEY_FILE"] = Path.Combine(State, "vault", "standby");
        Environment["BRIVIRA_ROTATION_PAUSE_SECONDS"] = pauseSeconds.ToString();
    }

    private ProcessStartInfo StartInfo(string[] arguments)
    {
        // Runs "dotnet <gateway dll> arguments" with the state directory as the working directory,
        // so relative paths resolve inside it.
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = State, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(TestPaths.Gateway);
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        foreach (var (name, value) in Environment)
            if (value is null) info.Environment.Remove(name); else info.Environment[name] = value;
        return info;
    }

    public async Task<(int Code, string Output, string Error)> RunAsync(params string[] arguments)
    {
        using var process = Process.Start(StartInfo(arguments))!;
        // Both pipes are drained while the process runs, so that neither buffer can fill and block
        // the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Throws OperationCanceledException if the process has not exited within 60 seconds.
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output, await error);
    }

    public async Task<string> InitAsync()
    {
        var (code, output, error) = await RunAsync("init");
        Assert.AreEqual(0, code, error);
        // Splits at the first '=' only, so an output of "identity=AB=" yields "AB=".
        return Identity = output.Trim().Split('=', 2)[1];
    }

    /// <summary>Starts serve and waits for BRIVIRA_GATEWAY_READY.</summary>
    public async Task ServeAsync()
    {
        _serve = Process.Start(StartInfo(["serve"]))!;
        // Standard error is drained in the background and used only in the failure message.
        var error = _serve.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Reads lines until the ready marker. A null line means the output ended, meaning the
        // process is exiting before it was ready.
        while (await _serve.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
            if (line == "BRIVIRA_GATEWAY_READY") return;
        await _serve.WaitForExitAsync(timeout.Token);
        Assert.Fail("serve ended before it was ready: " + await error);
    }

    public async Task StopAsync()
    {
        if (_serve is null) return;
        // As a user stops it (SIGTERM), so the gateway removes its sockets.
        using (var kill = Process.Start("kill", ["-TERM", _serve.Id.ToString()])) await kill.WaitForExitAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Waits 20 seconds after SIGTERM, then kills the whole process tree.
        try { await _serve.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { _serve.Kill(entireProcessTree: true); }
        _serve.Dispose();
        // Cleared so that a second StopAsync, or a DisposeAsync after one, does nothing.
        _serve = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// Collects the lines of every .jsonl file in the journal folder.
    /// </summary>
    public string[] JournalLines() => Directory.GetFiles(Journal, "*.jsonl").SelectMany(File.ReadAllLines).ToArray();

    /// <summary>
    /// A CONNECT through this gateway's proxy: the status line and, after a 200, the bytes that
    /// come back for a message sent and half-closed.
    /// </summary>
    public async Task<(string Status, string Reply)> ConnectAsync(string authority, string message = "hello through the tunnel")
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ProxyPort);
        var stream = client.GetStream();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {authority} HTTP/1.1\r\nHost: {authority}\r\n\r\n"), timeout.Token);
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, timeout.Token) == 1) head.Append((char)one[0]);
        var status = head.ToString().Split("\r\n")[0];
        // The status line, such as "HTTP/1.1 200 Connection Established", must contain " 200 ";
        // otherwise only the status is returned.
        if (!status.Contains(" 200 ")) return (status, "");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(message), timeout.Token);
        // The half-close lets the echo upstream see the end of the message and close its side,
        // which ends the copy below.
        client.Client.Shutdown(SocketShutdown.Send);
        using var reply = new MemoryStream();
        await stream.CopyToAsync(reply, timeout.Token);
        return (status, Encoding.ASCII.GetString(reply.ToArray()));
    }
}

/// <summary>A loopback echo upstream that counts its connections.</summary>
internal sealed class EchoServer : IDisposable
{
    /// <summary>
    /// Port 0 gives an OS-chosen loopback port, which Port reports.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private int _connections;

    public EchoServer()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>
    /// Connections are counted on the accept loop's thread, so the value is read with a volatile
    /// read.
    /// </summary>
    public int Connections => Volatile.Read(ref _connections);

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                // A connection is counted as soon as it is accepted, before any byte is echoed.
                Interlocked.Increment(ref _connections);
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            // Sends the bytes back until the client half-closes, then half-closes
                            // too so that the client's read ends.
                            await client.GetStream().CopyToAsync(client.GetStream());
                            client.Client.Shutdown(SocketShutdown.Send);
                        }
                        catch (IOException) { }
                    }
                });
            }
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { }
    }

    public void Dispose() => _listener.Stop();
}
