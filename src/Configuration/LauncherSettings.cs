/*
 * Loads the launcher configuration from launcher.settings.json next to the executable, or uses the
 * built-in defaults when that file is absent. A loaded file is checked before use: every remote
 * URL must pass IsAllowedRemoteUri, and the install folders and executable paths must stay
 * relative. Channel profiles are then built on demand from these init-only values, each pairing a
 * manifest URL with an install folder and an executable path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelnoBex.Launcher.Configuration;

/// <summary>Perfil operacional de um client de jogo.</summary>
public sealed class ClientChannelProfile(string id, string displayName, string versionLabel, string manifestUrl, string installDirectoryName, string clientExecutable)
{
    /// <summary>
    /// Holds the constructor values unchanged; no validation happens here, so profiles depend on
    /// LauncherSettings.Load having checked the source values.
    /// </summary>
    public string Id { get; } = id; public string DisplayName { get; } = displayName; public string VersionLabel { get; } = versionLabel; public string ManifestUrl { get; } = manifestUrl; public string InstallDirectoryName { get; } = installDirectoryName; public string ClientExecutable { get; } = clientExecutable;
}

public sealed class LauncherSettings
{
    public const string StandardChannelId = "standard";
    public const string LtcChannelId = "ltc-beta";
    public string ManifestUrl { get; init; } = "https://game-server.example/client_api/manifest.php";
    public string LtcManifestUrl { get; init; } = "https://game-server.example/client_api/ltc-manifest.php";
    public string LatestNewsUrl { get; init; } = "https://game-server.example/client_api/news.php";
    public string InstallDirectoryName { get; init; } = "VelnoBex";
    public string ClientExecutable { get; init; } = "bin/client.exe";
    public string LtcInstallDirectoryName { get; init; } = "LTC";
    public string LtcClientExecutable { get; init; } = "LTC.exe";
    public bool AllowInsecureLocalhost { get; init; }

    /// <summary>
    /// Throws InvalidOperationException instead of returning partial settings, so callers either
    /// get a fully checked object or must handle the failure.
    /// </summary>
    public static LauncherSettings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher.settings.json");
        // A missing file skips validation entirely, so the hard-coded defaults are used as they
        // are.
        if (!File.Exists(path)) return new();
        // Case-insensitive matching lets keys such as "manifestUrl" bind to ManifestUrl.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), options);
        // The JSON literal null yields a null result and lands here too. AllowInsecureLocalhost
        // comes from the same file, so setting it true there lets http loopback URLs pass these
        // checks.
        if (settings is null || !Uri.TryCreate(settings.ManifestUrl, UriKind.Absolute, out var manifest) || !settings.IsAllowedRemoteUri(manifest)
            || !Uri.TryCreate(settings.LtcManifestUrl, UriKind.Absolute, out var ltcManifest) || !settings.IsAllowedRemoteUri(ltcManifest)
            || !Uri.TryCreate(settings.LatestNewsUrl, UriKind.Absolute, out var news) || !settings.IsAllowedRemoteUri(news))
            throw new InvalidOperationException("launcher.settings.json possui uma URL remota inválida.");
        // Install folders must be a single name, while executables may sit in subfolders, hence
        // the two different validators.
        if (!IsValidInstallDirectory(settings.InstallDirectoryName) || !IsValidInstallDirectory(settings.LtcInstallDirectoryName) || !IsValidRelativePath(settings.ClientExecutable) || !IsValidRelativePath(settings.LtcClientExecutable))
            throw new InvalidOperationException("launcher.settings.json possui caminhos inválidos.");
        return settings;
    }

    /// <summary>
    /// Builds a new profile on each call from the current property values.
    /// </summary>
    public ClientChannelProfile GetStandardChannel() => new(StandardChannelId, "Client padrão", "Padrão", ManifestUrl, InstallDirectoryName, ClientExecutable);
    public ClientChannelProfile GetLtcChannel() => new(LtcChannelId, "Pelneren (LTC)", "LTC", LtcManifestUrl, LtcInstallDirectoryName, LtcClientExecutable);
    /// <summary>Todos os canais do launcher executam e instalam o LTC.</summary>
    public ClientChannelProfile GetChannel(string? channelId) => GetLtcChannel();
    public bool IsAllowedRemoteUri(Uri uri) => uri.Scheme == Uri.UriSchemeHttps || (AllowInsecureLocalhost && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    /// <summary>
    /// Accepts only a bare folder name: "LTC" passes, while "a/b", "C:\\x", "." and ".." fail.
    /// </summary>
    private static bool IsValidInstallDirectory(string path) => !string.IsNullOrWhiteSpace(path)
        && !Path.IsPathRooted(path) && path.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) < 0 && path != "." && path != "..";

    /// <summary>
    /// Backslashes are normalized to '/' before splitting, so "bin\\client.exe" and
    /// "bin/client.exe" both give ["bin", "client.exe"] and pass. A ".." segment rejects escapes
    /// such as "../x.exe", and an empty segment rejects "bin//x.exe" or a trailing slash.
    /// </summary>
    private static bool IsValidRelativePath(string? path) => !string.IsNullOrWhiteSpace(path)
        && !Path.IsPathRooted(path) && !path.Replace('\\', '/').Split('/').Any(segment => segment is ".." or "");
}
