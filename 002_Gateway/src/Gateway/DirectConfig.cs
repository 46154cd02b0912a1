using System.Net;
using System.Text.Json.Serialization;
using BriviRa.Exchange;

namespace Gateway;

/// <summary>Loads and validates the Gateway direct exchange settings.</summary>
/// <param name="CertificateFile">The absolute certificate file path.</param>
/// <param name="PrivateKeyFile">The absolute private key file path.</param>
/// <param name="TcpAddress">The optional IP endpoint to listen on, with an explicit port.</param>
/// <param name="QuicAddress">The optional UDP IP endpoint to listen on, with an explicit port.</param>
/// <param name="QuicHelper">The optional absolute QUIC helper path.</param>
/// <param name="WssAddress">The optional IP endpoint for WebSockets, with an explicit port.</param>
internal sealed record DirectConfig(string CertificateFile, string PrivateKeyFile,
    string TcpAddress = null, string QuicAddress = null, string QuicHelper = null, string WssAddress = null)
{
    const int MaximumFileBytes = 8192;

    /// <summary>Loads a compact settings file.</summary>
    public static DirectConfig LoadSettings(string file)
    {
        using var stream = File.OpenRead(file);
        // Reported length rejects empty or oversize files before anything is read.
        var length = stream.Length;
        if (length > MaximumFileBytes || length == 0)
            throw new InvalidDataException("The direct exchange settings file has invalid size.");
        // The extra byte catches a file that grew past the limit after the length check.
        var bytes = new byte[MaximumFileBytes + 1];
        var count = stream.ReadAtLeast(bytes, bytes.Length, false);
        if (count > MaximumFileBytes) throw new InvalidDataException("The direct exchange settings file has invalid size.");
        var settings = CompactJose.Deserialize<DirectConfig>(bytes.AsSpan(0, count));
        // At least one listener is required. Certificate and key paths must be absolute, and the
        // helper path only when given.
        if (settings.TcpAddress is null && settings.QuicAddress is null && settings.WssAddress is null ||
            !Path.IsPathFullyQualified(settings.CertificateFile) ||
            !Path.IsPathFullyQualified(settings.PrivateKeyFile) ||
            settings.QuicHelper is { } && !Path.IsPathFullyQualified(settings.QuicHelper))
            throw new InvalidDataException("The direct exchange settings file is invalid.");
        // Parsed only to fail early on a bad address; the endpoints are discarded here.
        _ = ParseEndpoint(settings.TcpAddress);
        _ = ParseEndpoint(settings.QuicAddress);
        _ = ParseEndpoint(settings.WssAddress);
        return settings;
    }

    public static IPEndPoint ParseEndpoint(string address)
    {
        if (address is null) return null;
        if (!IPEndPoint.TryParse(address, out var endpoint) || endpoint.Port == 0)
            throw new InvalidDataException("Direct exchange settings must use an explicit numeric IP port.");
        return endpoint;
    }
}
