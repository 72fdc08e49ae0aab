/*
 * Data shapes for client updates: a manifest lists a version, an entry point, a content base URL,
 * an optional whole-client package and per-file size, SHA-256 and install mode. InstalledState
 * records what is on disk, UpdatePlan pairs both with the files to fetch or delete, and
 * UpdateProgress carries phase, byte and item counters.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelnoBex.Launcher.Security;

namespace VelnoBex.Launcher.Models;

public static class InstallModes
{
    /// <summary>
    /// Files in this mode are always overwritten, while IfMissing ones are written only when
    /// absent.
    /// </summary>
    public const string Replace = "replace";
    public const string IfMissing = "ifMissing";
}

/// <summary>Identifica a fase em execução do launcher.</summary>
public enum LauncherPhase { Verification, Downloading, Installing }

public sealed class UpdateManifest
{
    public string Version { get; init; } = "0.0.0";
    public string EntryPoint { get; init; } = string.Empty;
    public string ContentBaseUrl { get; init; } = string.Empty;
    public ManifestPackage? Package { get; init; }
    public IReadOnlyList<ManifestFile> Files { get; init; } = Array.Empty<ManifestFile>();
}

public sealed class ManifestFile
{
    public string Path { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    /// <summary>
    /// A file that leaves out InstallMode is treated as Replace.
    /// </summary>
    public string InstallMode { get; init; } = InstallModes.Replace;
}

/// <summary>The whole client as one zip.</summary>
public sealed class ManifestPackage
{
    public string Url { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}

public sealed class InstalledState
{
    public string Version { get; init; } = "0.0.0";
    public IReadOnlyList<ManifestFile> Files { get; init; } = Array.Empty<ManifestFile>();
}

public sealed record UpdatePlan(
    UpdateManifest Manifest,
    InstalledState? PreviousState,
    IReadOnlyList<ManifestFile> Downloads,
    IReadOnlyList<ManifestFile> Deletions,
    string InstalledVersion,
    bool UseFullPackage)
{
    /// <summary>
    /// Sums the declared sizes of the planned downloads; an empty list gives 0.
    /// </summary>
    public long DownloadBytes => Downloads.Sum(file => file.Size);
}

public sealed record UpdateProgress(
    string Message,
    int Percent,
    LauncherPhase Phase,
    long BytesDone,
    long BytesTotal,
    int ItemsDone,
    int ItemsTotal);
