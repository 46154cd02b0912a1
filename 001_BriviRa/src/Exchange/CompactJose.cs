/*
 * Provides strict JSON and key-identifier helpers for the exchange layer, plus the route and
 * destination records they carry. Serialize and Deserialize share one camel-case options object
 * that rejects duplicate or unknown properties and enforces nullability and required constructor
 * parameters. GetKeyId hashes a public key encoding and hands the digest to EncodeBase64Url.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriviRa.Exchange;

public sealed class CompactJose
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8,
    };

    public static byte[] Serialize<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, Json);

    /// <summary>
    /// A JSON null literal would give null for T, so it becomes a JsonException instead of being
    /// returned.
    /// </summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> value) =>
        JsonSerializer.Deserialize<T>(value, Json)
        ?? throw new JsonException("A mandatory Astra record is null.");

    // kid is the base64url SHA-256 of the SubjectPublicKeyInfo.
    public static string GetKeyId(ReadOnlySpan<byte> spki) =>
        EncodeBase64Url(SHA256.HashData(spki));

    /// <summary>
    /// Standard base64 is made URL-safe and unpadded: bytes FB FF encode as "+/8=", which becomes
    /// "-_8".
    /// </summary>
    public static string EncodeBase64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

public sealed record PullBodyLimits(
    long? MaximumRequestBodyBytes = null,
    long? MaximumResponseBodyBytes = null)
{
    public const int RequiredEnvelopeBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Null or zero passes and any negative value fails, so (-1, null) is invalid; the property is
    /// left out of the JSON form.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        MaximumRequestBodyBytes is null or >= 0
        && MaximumResponseBodyBytes is null or >= 0;
}

public sealed record HttpRouteDefinition(
    string Origin,
    string UpstreamHost,
    int UpstreamPort,
    PullBodyLimits? PullBodyLimits = null)
{
    public string? UpstreamAuthority { get; init; }

    public string? AllowedPath { get; init; }
}

public sealed record AstraDestination(
    Uri UpstreamUri,
    string HostHeader,
    PullBodyLimits? PullBodyLimits = null);
