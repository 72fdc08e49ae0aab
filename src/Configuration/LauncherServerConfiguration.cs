using System.Text.Json.Serialization;

namespace VelnoBex.Launcher.Configuration;

/// <summary>The launcher configuration served by launcher-config.php.</summary>
internal sealed class LauncherServerConfiguration
{
    /// <summary>Holds a <c>minimapUrl = "..."</c> line with the startup map's address.</summary>
    [JsonPropertyName("otmmUrl")]
    public string OtmmUrl { get; init; } = string.Empty;
}
