using System.Text.Json;

namespace Zenratec.Hdp.Timeback.Utils;

public static class GenericJsonSerializer
{
    // Request bodies use snake_case names, as the controllers' JSON settings do.
    private static readonly JsonSerializerOptions options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Deserializes the JSON into the concrete type that <paramref name="getType"/> chooses,
    /// returned as <typeparamref name="T"/>. Bad or incomplete JSON throws JsonException.
    /// </summary>
    public static T Deserialize<T>(string json, Func<Type> getType)
    {
        return (T)JsonSerializer.Deserialize(json, getType(), options)!;
    }
}
