/*
 * Fetches JSON documents over one shared HttpClient and derives the launcher server's addresses
 * from the channel's manifest address. ReadAsync turns a failure status, a transport error,
 * malformed JSON or a literal null into an UpdateException whose message names what was being
 * read. Cancellation and other exceptions pass through unchanged.
 */
using System.Text.Json;
using VelnoBex.Launcher.Configuration;

namespace VelnoBex.Launcher.Services;

internal static class Endpoints
{
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    internal static async Task<T> ReadAsync<T>(Uri address, string what, CancellationToken cancellation)
    {
        try
        {
            using var response = await Http.GetAsync(address, cancellation).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), JsonOptions)
                ?? throw new JsonException();
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            throw new UpdateException($"Não foi possível ler {what}: {exception.Message}");
        }
    }

    /// <summary>The folder of the channel's manifest address, without a trailing slash.</summary>
    internal static string EffectiveLauncherBaseUrl(LauncherSettings settings) =>
        new Uri(new Uri(settings.GetChannel(null).ManifestUrl), ".").AbsoluteUri.TrimEnd('/');

    internal static string LauncherConfigUrl(LauncherSettings settings, string profile) =>
        EffectiveLauncherBaseUrl(settings) + "/launcher-config.php?profile=" + Uri.EscapeDataString(profile);
}
