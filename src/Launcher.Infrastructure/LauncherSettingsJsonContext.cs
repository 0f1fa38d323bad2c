using System.Text.Json.Serialization;

namespace Launcher.Infrastructure
{
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(LauncherSettings))]
    internal partial class LauncherSettingsJsonContext : JsonSerializerContext
    {
    }
}
