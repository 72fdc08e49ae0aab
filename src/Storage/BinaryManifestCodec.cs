using System.Text.Json;

namespace VelnoBex.Launcher.Storage;

internal static class BinaryManifestCodec
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    internal static class JsonSerializer
    {
        public static T? Deserialize<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, Options);

        public static string Serialize<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value, Options);
    }
}
