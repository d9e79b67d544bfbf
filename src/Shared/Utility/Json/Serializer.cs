/*
 * Serializes by each value's runtime type, so a derived object passed as a base type keeps all its
 * members; a null value writes "null". Reads match names case-insensitively and turn failures into
 * FormatException.
 */
using System.Text.Json;

namespace Shared.Utility.Json;

/// <summary>JSON with System.Text.Json; public fields are included.</summary>
public static class Serializer
{
    private static readonly JsonSerializerOptions _options = new()
    {
        IncludeFields = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Copies the shared options and only adds indentation, so indented output still includes
    /// fields and reads case-insensitively.
    /// </summary>
    public static JsonSerializerOptions IndentedJson { get; } = new(_options) { WriteIndented = true };

    public static string ToJson(this object value, JsonSerializerOptions options = null)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? _options);
    }

    /// <summary>Throws FormatException when the text is not JSON of that shape.</summary>
    public static T ToObject<T>(this string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, _options);
        }
        catch (Exception e) when (e is JsonException or ArgumentNullException or NotSupportedException)
        {
            throw new FormatException($"Invalid JSON for {typeof(T).Name}: {e.Message}", e);
        }
    }
}
