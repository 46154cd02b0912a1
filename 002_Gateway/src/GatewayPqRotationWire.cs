/*
 * Runs a helper executable as a child process and exchanges binary frames with it to sign rotation
 * payloads, verify rotation signatures and fetch a rotation status string from an HTTPS endpoint.
 * Each public method starts the helper with a mode argument, writes its request, ends the input
 * and reads one reply. It then requires end of stream and a set exit code. Request fields carry a
 * two-byte big-endian length prefix. Signature and status replies start with a zero byte, followed
 * by the same prefix and the bytes.
 */
using System.Buffers.Binary;
using App.Strings;
using BriviRa.Security;
using Gateway;

internal static class GatewayPqRotationWire
{
    private const byte ProtocolVersion = 2;
    private const byte ResponseOk = 0;
    private const int SignatureLength = 4627;
    private const int MaximumStatusLength = 16 * 1024;
    private const string StatusPath = "/brivira/v1/key-state";

    /// <summary>
    /// Sends the identity and then the length-prefixed payload, and reads back a signature that
    /// must be exactly SignatureLength bytes. A nonzero first reply byte surfaces as an
    /// IOException.
    /// </summary>
    public static async Task<byte[]> SignRotationAsync(
        string helper,
        GatewayPqIdentity identity,
        byte[] payload,
        CancellationToken token)
    {
        Validate(payload);
        using var wire = StartBroker(helper, out var process, "rotation-sign");
        // WaitAsync(token) lets cancellation end the wait even if the underlying write does not
        // observe the token.
        await identity.WriteToAsync(wire, token).AsTask().WaitAsync(token);
        await WritePayload(wire, payload, token);
        await wire.DisposeInputAsync().AsTask().WaitAsync(token);
        // For example, a reply length of 0x12 0x13 gives 4627 bytes and passes the limit.
        var signature = await ReadPayload(wire, SignatureLength, token);
        await WaitCleanExit(wire, process, 0, token);
        if (signature.Length != SignatureLength)
            throw new InvalidDataException("Помощник выдал подпись ротации неверной длины.");
        return signature;
    }

    /// <summary>
    /// Returns false without starting the helper when the signature size is wrong or the identity
    /// fails to decode. Otherwise the single reply byte decides: 0 means valid with exit code 0, 2
    /// means invalid with exit code 1, and any other byte throws.
    /// </summary>
    public static async Task<bool> VerifyRotationAsync(
        string helper,
        string identity,
        byte[] payload,
        byte[] signature,
        CancellationToken token)
    {
        Validate(payload);
        if (signature.Length != SignatureLength)
            return false;
        byte[] publicIdentity;
        try
        {
            publicIdentity = SpkiDecoder.DecodeBase64Spki(identity);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }

        using var wire = StartBroker(helper, out var process, "rotation-verify");
        // Validate does not bound the decoded identity, so an identity over 65535 bytes makes the
        // checked cast in WritePayload throw OverflowException.
        await WritePayload(wire, publicIdentity, token);
        await WritePayload(wire, payload, token);
        // The signature is sent raw without a prefix because its length was already fixed at
        // SignatureLength.
        await wire.WriteAsync(signature, token).AsTask().WaitAsync(token);
        await wire.DisposeInputAsync().AsTask().WaitAsync(token);
        var result = await ReadByte(wire, token);
        if (result is not 0 and not 2)
            throw new InvalidDataException("Неизвестный ответ помощника проверки ротации.");
        await WaitCleanExit(wire, process, result == 0 ? 0 : 1, token);
        return result == 0;
    }

    private static async Task<byte> ReadByte(Stream wire, CancellationToken token)
    {
        var value = new byte[1];
        await wire.ReadExactlyAsync(value, token).AsTask().WaitAsync(token);
        return value[0];
    }

    /// <summary>
    /// Reads a status byte that must be 0, then a big-endian length and exactly that many bytes. A
    /// stream that ends early makes ReadExactlyAsync throw.
    /// </summary>
    private static async Task<byte[]> ReadPayload(Stream wire, int limit, CancellationToken token)
    {
        if (await ReadByte(wire, token) != 0)
            throw new IOException("Помощник Gateway отклонил запрос ротации.");
        var length = new byte[2];
        await wire.ReadExactlyAsync(length, token).AsTask().WaitAsync(token);
        var size = BinaryPrimitives.ReadUInt16BigEndian(length);
        // The limit caps the allocation below, and a zero length is rejected as an empty reply.
        if (size < 1 || size > limit)
            throw new InvalidDataException("Недопустимый размер ответа помощника ротации.");
        var payload = new byte[size];
        await wire.ReadExactlyAsync(payload, token).AsTask().WaitAsync(token);
        return payload;
    }

    private static void Validate(byte[] payload)
    {
        // The range of 1 to 16384 bytes keeps every payload inside the two-byte length prefix.
        if (payload.Length is < 1 or > MaximumStatusLength)
            throw new InvalidDataException(StringTable.Text120());
    }

    private static GatewayOutboundTransport.QuicPipeStream StartBroker(
        string helper,
        out System.Diagnostics.Process process,
        params string[] arguments)
    {
        // A bare or relative helper name is rejected before any process is started.
        if (!Path.IsPathFullyQualified(helper))
            throw new InvalidDataException(StringTable.Text121());
        var startInfo = new System.Diagnostics.ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each value as its own argument, so the endpoint and host need no
        // quoting.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        process = System.Diagnostics.Process.Start(startInfo)
                  ?? throw new IOException(StringTable.Text109());
        return new GatewayOutboundTransport.QuicPipeStream(process, false);
    }

    private static async Task WritePayload(Stream wire, byte[] payload, CancellationToken token)
    {
        var length = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, checked((ushort)payload.Length));
        await wire.WriteAsync(length, token).AsTask().WaitAsync(token);
        await wire.WriteAsync(payload, token).AsTask().WaitAsync(token);
    }

    public static async Task<string> ReadRotationStatusAsync(
        string helper,
        Uri statusUri,
        CancellationToken token)
    {
        // Accepts only an absolute https address whose path is exactly StatusPath and which has no
        // user info, query or fragment. A percent sign in the host, as in an IPv6 zone id, is
        // rejected.
        if (!statusUri.IsAbsoluteUri
            || statusUri.Scheme != Uri.UriSchemeHttps
            || statusUri.Port is < 1 or > ushort.MaxValue
            || statusUri.IdnHost.Length == 0
            || statusUri.IdnHost.Contains('%')
            || statusUri.UserInfo.Length != 0
            || statusUri.Query.Length != 0
            || statusUri.Fragment.Length != 0
            || statusUri.AbsolutePath != StatusPath)
        {
            throw new InvalidDataException("Недопустимый адрес статуса ротации шлюза.");
        }
        var host = statusUri.IdnHost;
        var port = statusUri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var endpoint = host + ":" + port;
        if (statusUri.HostNameType == UriHostNameType.IPv6)
        {
            host = host.Trim('[', ']');
            endpoint = "[" + host + "]:" + port;
        }
        using var wire = StartBroker(helper, out var process, "rotation-status", endpoint, host);
        await wire.DisposeInputAsync().AsTask().WaitAsync(token);
        var value = await ReadPayload(wire, MaximumStatusLength, token);
        await WaitCleanExit(wire, process, 0, token);
        // Only printable ASCII from 33 to 126 is allowed, so spaces and control bytes fail.
        if (value.Any(value => value is < 33 or > 126))
            throw new InvalidDataException("Недопустимые символы в статусе ротации шлюза.");
        return System.Text.Encoding.ASCII.GetString(value);
    }

    private static async Task WaitCleanExit(
        Stream wire,
        System.Diagnostics.Process process,
        int expectedExit,
        CancellationToken token)
    {
        byte[] extra = [0];
        // A read that returns 0 means end of stream; any further byte counts as extra output.
        if (await wire.ReadAsync(extra, token).AsTask().WaitAsync(token) != 0)
            throw new InvalidDataException("Помощник Gateway выдал лишние данные после ответа.");
        await process.WaitForExitAsync(token);
        if (process.ExitCode != expectedExit)
            throw new IOException("Помощник Gateway завершил проверку ротации с ошибкой.");
    }
}
