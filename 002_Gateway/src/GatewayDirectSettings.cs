/*
 * Loads the direct transport settings from a small serialized file and checks them before use. It
 * bounds the file size, requires at least one listen address and absolute TLS file paths, and
 * checks that each given address parses as an IP endpoint.
 */
using System.Net;
using BriviRa.Exchange;

internal sealed record GatewayDirectSettings(
   string CertificateFile,
   string PrivateKeyFile,
   string? TcpAddress = null,
   string? QuicAddress = null,
   string? QuicHelper = null,
   string? WssAddress = null
)
{
   public static GatewayDirectSettings Load(string path)
   {
      using var stream = File.OpenRead(path);
      // Files over 8 KiB or empty are rejected before any bytes are read.
      if (stream.Length > 8 * 1024 || stream.Length == 0) throw new InvalidDataException("Invalid direct transport configuration size.");
      // One spare byte lets the read detect a file that grew past 8 KiB after the length check.
      var buffer = new byte[8192 + 1];
      int byteCount = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
      if (byteCount > 8 * 1024) throw new InvalidDataException("Invalid direct transport configuration size.");
      var value = CompactJose.Deserialize<GatewayDirectSettings>(buffer.AsSpan(0, byteCount));
      if ((value.TcpAddress is null && value.QuicAddress is null && value.WssAddress is null)
         || !Path.IsPathFullyQualified(value.CertificateFile)
         || !Path.IsPathFullyQualified(value.PrivateKeyFile)
         || (value.QuicHelper is not null && !Path.IsPathFullyQualified(value.QuicHelper)))
         throw new InvalidDataException("Direct transport requires listeners, absolute TLS paths and a QUIC helper for UDP.");
      // The parsed endpoints are discarded; these calls only throw on malformed addresses.
      ParseEndpoint(value.TcpAddress);
      ParseEndpoint(value.QuicAddress);
      ParseEndpoint(value.WssAddress);
      return value;
   }
   public static IPEndPoint? ParseEndpoint(string? address)
   {
      if (address is null) return null;
      if (!IPEndPoint.TryParse(address, out var endpoint) || endpoint.Port == 0) throw new InvalidDataException("Direct transport listen addresses must specify an IP and a nonzero port.");
      return endpoint;
   }
}
