/*
 * Keeps a local copy of a map file in step with a server, and picks the directory for its cache.
 * RefreshAsync reads the server configuration and takes the map URL from it. It sends a GET that
 * is conditional when a good local map exists, and streams the body into a temporary file under a
 * size limit. HasCompleteMap checks the file's structure before it replaces the old map. A JSON
 * receipt stores the URL and validators for the next conditional request. The method returns true
 * only when a new map was installed.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelnoBex.Launcher.Configuration;

namespace VelnoBex.Launcher.Services;

internal static partial class StartupMap
{
    /// <summary>
    /// The infinite timeout turns off HttpClient's default 100-second limit, so a slow large
    /// download is stopped only by the caller's cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// 96 MiB is 100,663,296 bytes. The limit is checked against the declared Content-Length and
    /// again against the bytes actually read.
    /// </summary>
    private const int MaximumMapSize = 96 * 1024 * 1024;

    /// <summary>
    /// Multiline mode lets ^ match at the start of any line. For the line minimapUrl =
    /// "maps/m.otmm" the capture is maps/m.otmm.
    /// </summary>
    private static Regex MapUrlPattern() => new("(?m)^\\s*minimapUrl\\s*=\\s*\"([^\"]+)\"", RegexOptions.CultureInvariant);

    /// <summary>
    /// canImportMap is true only when the module file exists and contains the marker text. Read
    /// errors leave it false, and then the cache goes in a subfolder rather than the configuration
    /// directory itself.
    /// </summary>
    internal static string PrepareCacheDirectory(LauncherPaths paths, out bool canImportMap)
    {
        var configurationDirectory = Path.Combine(
            Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LTC Config");
        var minimapModule = paths.ResolveManagedPath("modules/game_minimap/minimap.lua");
        canImportMap = false;
        try
        {
            canImportMap = File.Exists(minimapModule) && File.ReadAllText(minimapModule).Contains("launcher-minimap.json", StringComparison.Ordinal);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        var cacheDirectory = canImportMap ? configurationDirectory : Path.Combine(configurationDirectory, "Launcher Map Cache");
        Directory.CreateDirectory(cacheDirectory);
        return cacheDirectory;
    }

    internal static async Task<bool> RefreshAsync(
        LauncherPaths paths,
        LauncherSettings settings,
        string profile,
        IProgress<int>? progress,
        CancellationToken cancellation)
    {
        var configuration = await Endpoints.ReadAsync<LauncherServerConfiguration>(
            new Uri(Endpoints.LauncherConfigUrl(settings, profile)), "startup map configuration", cancellation)
            .ConfigureAwait(false);
        var urlMatch = MapUrlPattern().Match(configuration.OtmmUrl.Trim());
        if (!urlMatch.Success)
        {
            // UpdateException is excluded from the catch filter below, so this error reaches the
            // caller.
            throw new UpdateException("The startup map configuration is invalid.");
        }

        // The trailing slash makes a relative path append to the base instead of replacing its
        // last segment. A base ending in /launcher with maps/m.otmm resolves to
        // /launcher/maps/m.otmm.
        var mapUrl = new Uri(new Uri(Endpoints.EffectiveLauncherBaseUrl(settings) + "/"), urlMatch.Groups[1].Value);
        var mapPath = paths.ResolveManagedPath("data/cache/minimap.otmm");
        var receiptPath = paths.ResolveManagedPath("data/cache/minimap.otmm.json");
        // The receipt stays null if its file is missing, unreadable or malformed, and the request
        // then carries no validators.
        Receipt? receipt = null;
        try
        {
            receipt = JsonSerializer.Deserialize<Receipt>(await File.ReadAllTextAsync(receiptPath, cancellation).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
        }

        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, mapUrl);
            // Validators are sent only for a structurally valid local map, so a damaged file
            // always forces a full download.
            if (File.Exists(mapPath) && HasCompleteMap(mapPath))
            {
                if (!string.IsNullOrWhiteSpace(receipt?.ETag)) request.Headers.TryAddWithoutValidation("If-None-Match", receipt.ETag);
                if (receipt?.Modified is { } modified) request.Headers.IfModifiedSince = modified;
            }
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCancellation.Token).ConfigureAwait(false);
            // A 304 is accepted only if the receipt's URL matches and the file length equals the
            // recorded Length. A 304 that fails these checks reaches EnsureSuccessStatusCode,
            // which throws for any non-2xx status, and the outer catch then returns false.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified && receipt?.Url == mapUrl.AbsoluteUri && File.Exists(mapPath) && new FileInfo(mapPath).Length == receipt.Length && HasCompleteMap(mapPath)) return false;
            response.EnsureSuccessStatusCode();
            // A missing Content-Length passes this check. A zero or oversized value is rejected.
            if (response.Content.Headers.ContentLength is <= 0 or > MaximumMapSize) throw new UpdateException("The startup map is not a valid launcher map.");

            Directory.CreateDirectory(Path.GetDirectoryName(mapPath) ?? paths.DataDirectory);
            string? temporaryPath = null;
            try
            {
                // The process id plus a GUID give a unique name in the target's directory, and
                // CreateNew refuses an existing file.
                temporaryPath = mapPath + Environment.ProcessId + "." + Guid.NewGuid().ToString("N") + ".download";
                using (var source = await response.Content.ReadAsStreamAsync(linkedCancellation.Token).ConfigureAwait(false))
                using (var destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[64 * 1024];
                    long total = 0;
                    while (true)
                    {
                        var bytesRead = await source.ReadAsync(buffer, linkedCancellation.Token).ConfigureAwait(false);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        total += bytesRead;
                        // The check comes before the write, so the temporary file never grows past
                        // the limit.
                        if (total > MaximumMapSize)
                        {
                            throw new UpdateException("The startup map exceeds its size limit.");
                        }
                        await destination.WriteAsync(buffer.AsMemory(0, bytesRead), linkedCancellation.Token).ConfigureAwait(false);
                        // With a length of 60 MiB and 30 MiB read, this reports 50. Without a
                        // length it reports 0.
                        progress?.Report(response.Content.Headers.ContentLength is > 0 ? (int)Math.Min(100, total * 100 / response.Content.Headers.ContentLength.Value) : 0);
                    }
                }

                // The download is validated before it replaces anything, so a broken transfer
                // never overwrites a working map.
                if (!HasCompleteMap(temporaryPath)) throw new UpdateException("The startup map is structurally incomplete or unsupported.");
                var version = new FileInfo(temporaryPath).Length;
                File.Move(temporaryPath, mapPath, overwrite: true);
                // Clearing the path stops the finally block from deleting the file that was just
                // installed.
                temporaryPath = null;
                // Length records the Content-Length header, or 0 when it is absent, while Revision
                // holds the downloaded file size. If this write fails, the new map stays in place
                // and the method returns false.
                await File.WriteAllTextAsync(receiptPath, JsonSerializer.Serialize(new Receipt(mapUrl.AbsoluteUri, response.Headers.ETag?.Tag, response.Content.Headers.LastModified, response.Content.Headers.ContentLength ?? 0, version.ToString())), linkedCancellation.Token).ConfigureAwait(false);
                return true;
            }
            finally
            {
                DeleteTemporary(temporaryPath);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not UpdateException and not OutOfMemoryException and not StackOverflowException and not ThreadAbortException)
        {
            // HTTP and I/O failures end in false. Cancellation, UpdateException and the listed
            // fatal exceptions propagate to the caller.
            return false;
        }
    }

    /// <summary>
    /// The layout is a 12-byte header holding "OTMM", a little-endian u16 record offset and a u16
    /// version that must be 1. Records follow: u16 x, u16 y, a floor byte, then a u16 count and
    /// that many bytes. The smallest valid file is 17 bytes, a header plus a 5-byte terminator.
    /// </summary>
    private static bool HasCompleteMap(string path)
    {
        using var file = File.OpenRead(path);
        Span<byte> header = stackalloc byte[12];
        if (file.Length < 17) return false;
        file.ReadExactly(header);
        var sectorLength = BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
        // The offset must lie past the header and leave room for the 5-byte terminator.
        if (!header[..4].SequenceEqual("OTMM"u8) || BinaryPrimitives.ReadUInt16LittleEndian(header[6..]) != 1 || sectorLength < header.Length || sectorLength > file.Length - 5) return false;
        file.Position = sectorLength;
        Span<byte> sector = stackalloc byte[7];
        var decoded = false;
        while (file.Length - file.Position >= 5)
        {
            file.ReadExactly(sector[..5]);
            var rawX = BinaryPrimitives.ReadUInt16LittleEndian(sector);
            var rawY = BinaryPrimitives.ReadUInt16LittleEndian(sector[2..]);
            var floor = sector[4];
            // An x or y of 0xFFFF ends the list. The file is valid only after at least one record,
            // with the terminator ending exactly at end of file.
            if (rawX == ushort.MaxValue || rawY == ushort.MaxValue) return decoded && file.Position == file.Length;
            if (floor > 15 || file.Length - file.Position < 2) return false;
            file.ReadExactly(sector[5..]);
            var tileCount = BinaryPrimitives.ReadUInt16LittleEndian(sector[5..]);
            // For a file of 100 bytes, with the position at 40 after the count, tileCount may be
            // at most 55, which keeps room for the terminator.
            if (tileCount < 2 || tileCount > file.Length - file.Position - 5) return false;
            file.Position += tileCount;
            decoded = true;
        }
        // Running out of bytes without a terminator means the file is truncated.
        return false;
    }

    /// <summary>
    /// Delete errors are ignored so they cannot hide the exception that triggered the cleanup.
    /// </summary>
    private static void DeleteTemporary(string? path)
    {
        if (path is null)
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record Receipt(string Url, string? ETag, DateTimeOffset? Modified, long Length, string Revision);
}
