// Stand-in for the post-quantum helper program (brivira-gateway-pq), which cannot be had here.
// It does the commands the gateway calls, written from the gateway's callers:
// - ML-DSA-87 identities and rotation signatures are real, through BouncyCastle.Cryptography.
// - auth-inner proves both keys by signing a transcript of fresh random values of both sides, but
//   it does NOT encrypt: the bytes after the handshake cross the carrier in plain.
// - QUIC is replaced by TLS over TCP on the same address and port (dial-inner, listen-inner).
// - TLS certificates are not checked when dialling; the authenticated channel checks identities.
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

/// <summary>
/// Main picks a command by the exact shape of its arguments and returns an exit code; an
/// unrecognised shape prints a usage line and exits 2. Inputs are read from standard input as
/// blocks with a two-byte big-endian length. Results go to standard output either as a lone status
/// byte or as a payload behind a three-byte header: a zero byte, then the big-endian length. The
/// key commands rebuild the signing key from a DER record that holds a 32-byte seed. The connection
/// commands write a status byte, then relay bytes both ways until one side ends, and half-close the
/// other side. CloseOutput closes every descriptor of this process on the standard-output pipe, so
/// that the gateway sees the output end. In auth-inner, the two sides exchange frames holding an
/// identity and a nonce over a Unix socket, and each signs the joint transcript followed by a role
/// byte. If the peer's stream ends without a close frame, auth-inner returns 1 without waiting for
/// its own sending to finish.
/// </summary>
internal static class Program
{
    private const string Oid = "2.16.840.1.101.3.4.3.19";
    private const int SignatureLength = 4627;
    private const byte DataFrame = 1, CloseFrame = 2;
    private static readonly byte[] Magic = "BPI3"u8.ToArray();
    private static readonly byte[] Transcript = "brivira-gateway-pq stand-in auth v1"u8.ToArray();

    private static readonly Stream Input = new FileStream(new SafeFileHandle(0, false), FileAccess.Read, 0);
    private static readonly Stream Output = new FileStream(new SafeFileHandle(1, false), FileAccess.Write, 0);

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int close(int descriptor);

    /// <summary>
    /// Ends standard output for the gateway. The runtime keeps duplicates of the standard
    /// descriptors, so every descriptor of this process on the same pipe is closed.
    /// </summary>
    private static void CloseOutput()
    {
        Output.Flush();
        var pipe = new FileInfo("/proc/self/fd/1").LinkTarget;
        foreach (var descriptor in Directory.GetFiles("/proc/self/fd"))
            if (new FileInfo(descriptor).LinkTarget == pipe) close(int.Parse(Path.GetFileName(descriptor)));
    }

    private static async Task<int> Main(string[] args)
    {
        switch (args)
        {
            case ["identity-generate"]:
                WritePayload(PrivateRecord(RandomNumberGenerator.GetBytes(32)));
                return 0;
            case ["identity-public"]:
                WritePayload(PublicIdentity(ReadPrivateKey()));
                return 0;
            case ["rotation-sign"]:
                var key = ReadPrivateKey();
                WritePayload(Sign(key, ReadBlock()));
                return 0;
            case ["rotation-verify"]:
                var publicKey = ParsePublicIdentity(ReadBlock());
                var payload = ReadBlock();
                var signature = new byte[SignatureLength];
                Input.ReadExactly(signature);
                var valid = Verify(publicKey, payload, signature);
                Output.Write([valid ? (byte)0 : (byte)2]);
                return valid ? 0 : 1;
            case ["rotation-status", var endpoint, _]:
                return await StatusAsync(endpoint);
            case ["dial-inner" or "dial-wss" or "dial-tcp", var endpoint, var host]:
                return await DialAsync(endpoint, host);
            case ["auth-inner", "server" or "client", var socket]:
                return await AuthenticateAsync(args[1] == "server", socket);
            case ["listen-inner", var endpoint, var certificate, var privateKey, var socket]:
                return await ListenAsync(IPEndPoint.Parse(endpoint), certificate, privateKey, socket);
            default:
                Console.Error.WriteLine("usage: brivira-gateway-pq <command> ...");
                return 2;
        }
    }

    private static byte[] ReadBlock()
    {
        var length = new byte[2];
        Input.ReadExactly(length);
        var block = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
        Input.ReadExactly(block);
        return block;
    }

    private static void WritePayload(byte[] payload)
    {
        var header = new byte[3];
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(1), checked((ushort)payload.Length));
        Output.Write(header);
        Output.Write(payload);
    }

    /// <summary>SEQUENCE { INTEGER 0, SEQUENCE { OID }, OCTET STRING seed }.</summary>
    private static byte[] PrivateRecord(byte[] seed)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteInteger(0);
            using (writer.PushSequence()) writer.WriteObjectIdentifier(Oid);
            writer.WriteOctetString(seed);
        }
        return writer.Encode();
    }

    private static MLDsaPrivateKeyParameters ReadPrivateKey()
    {
        var reader = new AsnReader(ReadBlock(), AsnEncodingRules.DER).ReadSequence();
        reader.ReadInteger();
        if (reader.ReadSequence().ReadObjectIdentifier() != Oid) throw new CryptographicException("Not an ML-DSA-87 identity.");
        return MLDsaPrivateKeyParameters.FromSeed(MLDsaParameters.ml_dsa_87, reader.ReadOctetString());
    }

    /// <summary>"BPI3", then SEQUENCE { SEQUENCE { OID }, BIT STRING key }.</summary>
    private static byte[] PublicIdentity(MLDsaPrivateKeyParameters key)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence()) writer.WriteObjectIdentifier(Oid);
            writer.WriteBitString(key.GetPublicKeyEncoded());
        }
        return [.. Magic, .. writer.Encode()];
    }

    private static MLDsaPublicKeyParameters ParsePublicIdentity(byte[] identity)
    {
        if (!identity.AsSpan().StartsWith(Magic)) throw new CryptographicException("Not a public identity.");
        var info = new AsnReader(identity.AsMemory(Magic.Length), AsnEncodingRules.DER).ReadSequence();
        if (info.ReadSequence().ReadObjectIdentifier() != Oid) throw new CryptographicException("Not an ML-DSA-87 key.");
        return MLDsaPublicKeyParameters.FromEncoding(MLDsaParameters.ml_dsa_87, info.ReadBitString(out _));
    }

    private static byte[] Sign(MLDsaPrivateKeyParameters key, byte[] message)
    {
        var signer = new MLDsaSigner(MLDsaParameters.ml_dsa_87, false);
        signer.Init(true, key);
        signer.BlockUpdate(message);
        return signer.GenerateSignature();
    }

    private static bool Verify(MLDsaPublicKeyParameters key, byte[] message, byte[] signature)
    {
        var verifier = new MLDsaSigner(MLDsaParameters.ml_dsa_87, false);
        verifier.Init(false, key);
        verifier.BlockUpdate(message);
        return verifier.VerifySignature(signature);
    }

    private static (string Host, int Port) SplitEndpoint(string endpoint)
    {
        var separator = endpoint.LastIndexOf(':');
        return (endpoint[..separator].Trim('[', ']'), int.Parse(endpoint[(separator + 1)..]));
    }

    private static async Task<int> StatusAsync(string endpoint)
    {
        using var client = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            SslOptions = { RemoteCertificateValidationCallback = static (_, _, _, _) => true }
        });
        using var response = await client.GetAsync("https://" + endpoint + "/brivira/v1/key-state");
        if (!response.IsSuccessStatusCode)
        {
            Output.Write([1]);
            return 1;
        }
        WritePayload(await response.Content.ReadAsByteArrayAsync());
        return 0;
    }

    /// <summary>TLS over TCP (also in place of QUIC); status byte, then the stream both ways.</summary>
    private static async Task<int> DialAsync(string endpoint, string host)
    {
        var (address, port) = SplitEndpoint(endpoint);
        using var client = new TcpClient();
        SslStream tls;
        try
        {
            await client.ConnectAsync(address, port);
            tls = new SslStream(client.GetStream(), false, static (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync(host);
        }
        catch (Exception exception) when (exception is SocketException or IOException or System.Security.Authentication.AuthenticationException)
        {
            Output.Write([1]);
            return 0;
        }
        Output.Write([0]);
        await Task.WhenAll(
            RelayAsync(Input, tls, async () => { await tls.ShutdownAsync(); client.Client.Shutdown(SocketShutdown.Send); }),
            RelayAsync(tls, Output, () => { CloseOutput(); return Task.CompletedTask; }));
        return 0;
    }

    /// <summary>Copies until the source ends or fails, then runs the half-close.</summary>
    private static async Task RelayAsync(Stream source, Stream destination, Func<Task> end)
    {
        try { await source.CopyToAsync(destination); }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException) { }
        try { await end(); }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Both sides send their public identity and a fresh nonce, then sign the transcript of both
    /// with their role; each checks the other's signature. Then data and close frames, unencrypted.
    /// </summary>
    private static async Task<int> AuthenticateAsync(bool server, string path)
    {
        var key = ReadPrivateKey();
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(path));
        await using var channel = new NetworkStream(socket, ownsSocket: false);
        var own = PublicIdentity(key);
        var nonce = RandomNumberGenerator.GetBytes(32);
        await WriteFrameAsync(channel, [.. own, .. nonce]);
        var hello = await ReadFrameAsync(channel);
        var peer = hello[..^32];
        byte[] client = server ? hello : [.. own, .. nonce], serverHello = server ? [.. own, .. nonce] : hello;
        byte[] transcript = [.. Transcript, .. client, .. serverHello];
        await channel.WriteAsync(Sign(key, [.. transcript, server ? (byte)1 : (byte)0]));
        var signature = new byte[SignatureLength];
        await channel.ReadExactlyAsync(signature);
        if (!Verify(ParsePublicIdentity(peer), [.. transcript, server ? (byte)0 : (byte)1], signature))
        {
            Output.Write([2]);
            return 1;
        }
        WritePayload(peer);
        var closed = false;
        var sending = Task.Run(async () =>
        {
            var buffer = new byte[16384];
            int read;
            while ((read = await Input.ReadAsync(buffer)) > 0) await WriteFrameAsync(channel, buffer[..read], DataFrame);
            await channel.WriteAsync(new[] { CloseFrame });
        });
        var receiving = Task.Run(async () =>
        {
            var type = new byte[1];
            while (await channel.ReadAsync(type) == 1 && type[0] == DataFrame)
                await Output.WriteAsync(await ReadFrameAsync(channel));
            if (type[0] != CloseFrame)
            {
                CloseOutput();
                return;
            }
            closed = true;
            Console.Error.WriteLine("BRIVIRA_TLS_CLOSE_NOTIFY");
            CloseOutput();
        });
        // A carrier that ends without the peer's close is a truncation: stop at once, unclean.
        await receiving;
        if (!closed) return 1;
        await sending;
        socket.Shutdown(SocketShutdown.Both);
        return 0;
    }

    private static async Task WriteFrameAsync(Stream stream, byte[] body, byte? type = null)
    {
        var header = new byte[type is null ? 2 : 3];
        if (type is { } value) header[0] = value;
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(header.Length - 2), checked((ushort)body.Length));
        await stream.WriteAsync(header);
        await stream.WriteAsync(body);
    }

    private static async Task<byte[]> ReadFrameAsync(Stream stream)
    {
        var length = new byte[2];
        await stream.ReadExactlyAsync(length);
        var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
        await stream.ReadExactlyAsync(body);
        return body;
    }

    /// <summary>
    /// In place of QUIC: TLS on TCP at the same address. Status byte 0 once bound; each accepted
    /// stream goes to the gateway's socket, after a u16 length and the client's address.
    /// </summary>
    private static async Task<int> ListenAsync(IPEndPoint endpoint, string certificateFile, string keyFile, string path)
    {
        using var certificate = X509Certificate2.CreateFromPemFile(certificateFile, keyFile);
        var listener = new TcpListener(endpoint);
        try { listener.Start(); }
        catch (SocketException)
        {
            Output.Write([1]);
            return 1;
        }
        Output.Write([0]);
        // The gateway ends the listener by closing the helper's input.
        var stopped = Input.CopyToAsync(Stream.Null);
        while (true)
        {
            var accepting = listener.AcceptTcpClientAsync();
            if (await Task.WhenAny(accepting, stopped) == stopped) return 0;
            _ = ForwardAsync(await accepting, certificate, path);
        }
    }

    private static async Task ForwardAsync(TcpClient client, X509Certificate2 certificate, string path)
    {
        using (client)
        using (var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
        {
            try
            {
                await using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(certificate);
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(path));
                await using var bridge = new NetworkStream(socket, ownsSocket: false);
                await WriteFrameAsync(bridge, System.Text.Encoding.ASCII.GetBytes(((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString()));
                await Task.WhenAll(
                    RelayAsync(tls, bridge, () => { socket.Shutdown(SocketShutdown.Send); return Task.CompletedTask; }),
                    RelayAsync(bridge, tls, async () => { await tls.ShutdownAsync(); client.Client.Shutdown(SocketShutdown.Send); }));
            }
            catch (Exception exception) when (exception is IOException or SocketException or System.Security.Authentication.AuthenticationException) { }
        }
    }
}
