using System.Text.Json.Serialization;

namespace Gateway;

internal sealed record TrustEntry(
    string SigningSpki,
    string Role,
    string[] Origins,
    string Name,
    string[]? TcpRoutes = null)
{
    /// <summary>
    /// This is kept out of JSON. Find sets it for entries that come from the learning store.
    /// </summary>
    [JsonIgnore]
    public bool IsLearned { get; init; }
}
