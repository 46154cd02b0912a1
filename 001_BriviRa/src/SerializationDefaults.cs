using System.Text.Json;

namespace BriviRa;

/// <summary>
/// The shared camel-case JSON options, compact and indented.
/// </summary>
public static class SerializationDefaults
{
    public static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static readonly JsonSerializerOptions CamelCaseIndented = new(CamelCase)
    {
        WriteIndented = true,
    };
}
