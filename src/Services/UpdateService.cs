/*
 * Installs and updates the client files under the install root from a manifest, keeps a JSON
 * record of what was installed, and can wipe the install folder for a repair. BuildPlanAsync
 * compares each manifest file with the disk by size and SHA-256 to pick the downloads, and it
 * picks as deletions the files that the last saved state listed but the manifest has dropped.
 * ApplyAsync then downloads into a per-update staging folder, either file by file or as one zip
 * package, and verifies every byte. It then backs up and replaces the live files and writes the
 * new state last. Any failure while applying restores the backed-up changes in reverse order.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelnoBex.Launcher.Models;
using VelnoBex.Launcher.Security;

namespace VelnoBex.Launcher.Services;

public sealed class UpdateService
{
    /// <summary>
    /// One client is shared by every instance and call. The 30-minute timeout leaves room for large
    /// package downloads.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Reading ignores property-name case. Writing indents the state file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private readonly LauncherPaths paths;
    /// <summary>
    /// When true, plain http is accepted only for loopback hosts, in both download paths. Every
    /// other URL must be https.
    /// </summary>
    private readonly bool allowInsecureLocalhost;
    /// <summary>
    /// Package extraction reports progress from 0 to this value. File installation then starts here
    /// and climbs to 99, so the bar does not jump back after extraction.
    /// </summary>
    private const int ExtractionProgressEnd = 70;

    public UpdateService(LauncherPaths paths, bool allowInsecureLocalhost = false)
    {
        this.paths = paths;
        this.allowInsecureLocalhost = allowInsecureLocalhost;
    }

    public Task<InstalledState?> GetInstalledStateAsync(CancellationToken cancellationToken) => LoadStateAsync(cancellationToken);

    /// <summary>
    /// Deletes the FORCE_PATCH file under the install root if it is present, and does nothing
    /// otherwise.
    /// </summary>
    public void RemoveStaleClientUpdateMarker()
    {
        var marker = paths.ResolveManagedPath("FORCE_PATCH");
        if (File.Exists(marker))
        {
            File.Delete(marker);
        }
    }

    /// <summary>
    /// Puts every manifest file in the plan as a download, with no previous state, no deletions and
    /// version "0.0.0". Because there is no previous state, ApplyOnWorkerAsync may move whole new
    /// top-level folders when the package is used.
    /// </summary>
    public UpdatePlan CreateFreshInstallPlan(UpdateManifest manifest)
    {
        var allFiles = manifest.Files.ToArray();
        var totalFileBytes = allFiles.Sum(file => file.Size);
        // The zip package is chosen only for 100 or more files, and only when it is smaller than
        // the files added together. For example, 150 files totalling 800 MB with a 500 MB package
        // gives true, while 99 files always give false.
        var useFullPackage = allFiles.Length >= 100 && manifest.Package is not null && manifest.Package.Size < totalFileBytes;
        return new UpdatePlan(
            manifest,
            null,
            allFiles,
            Array.Empty<ManifestFile>(),
            "0.0.0",
            useFullPackage);
    }

    /// <summary>
    /// Wipes the install folder for a repair. Unlike ApplyAsync, nothing is backed up, so the
    /// deleted entries cannot be restored.
    /// </summary>
    public void ResetInstallationForRepair(string entryPoint)
    {
        var clientExecutable = paths.ResolveManagedPath(entryPoint);
        if (IsClientRunning(clientExecutable))
        {
            throw new InvalidOperationException("Feche o client do Pelneren antes de reparar a instalação.");
        }

        var target = Path.GetFullPath(paths.InstallRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var root = Path.GetPathRoot(target)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Repair refuses a blank path, a drive root, or a path with no parent, because every entry
        // under the target is deleted. Both are trimmed, so "/" becomes a blank target, and a root
        // such as C:\ becomes "C:", the same text as its trimmed target.
        if (string.IsNullOrWhiteSpace(target) ||
            root is null ||
            string.Equals(target, root, StringComparison.OrdinalIgnoreCase) ||
            Directory.GetParent(target) is null)
        {
            throw new InvalidOperationException("A pasta da instalação não é segura para reparo.");
        }

        // A missing folder is simply created, because there is nothing to delete.
        if (!Directory.Exists(target))
        {
            Directory.CreateDirectory(target);
            return;
        }

        var targetInfo = new DirectoryInfo(target);
        // A folder that is itself a link is refused. Otherwise the loop below would delete the
        // contents of wherever the link points.
        if ((targetInfo.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("A pasta da instalação é um link e não pode ser reparada automaticamente.");
        }

        foreach (var child in Directory.EnumerateFileSystemEntries(target))
        {
            DeleteGeneratedPath(child);
        }
    }

    /// <summary>
    /// Decides which files to download or delete by checking the disk against the manifest. It
    /// reports progress as a percentage of the files checked.
    /// </summary>
    public async Task<UpdatePlan> BuildPlanAsync(
        UpdateManifest manifest,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(paths.InstallRoot);
        Directory.CreateDirectory(paths.StateRoot);

        // A missing or unreadable state file gives null here. With no previous state there are no
        // deletions, and the version falls back to the legacy version file.
        var previous = await LoadStateAsync(cancellationToken);
        var downloads = new List<ManifestFile>();
        var verifiedFiles = 0;
        var lastProgress = -1;
        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = paths.ResolveManagedPath(file.Path);
            var matches = false;
            // An IfMissing file that already exists is kept whatever its content, so any local
            // edits survive.
            if (file.InstallMode == InstallModes.IfMissing && File.Exists(destination))
            {
                matches = true;
            }
            else if (File.Exists(destination))
            {
                var fileInfo = new FileInfo(destination);
                // The size is checked first so that a file of the wrong length is never hashed.
                // When the sizes match, the SHA-256 text is compared without regard to letter
                // case.
                if (fileInfo.Length == file.Size)
                {
                    matches = string.Equals(
                        await HashService.ComputeSha256Async(destination, cancellationToken),
                        file.Sha256,
                        StringComparison.OrdinalIgnoreCase);
                }
            }

            if (!matches)
            {
                downloads.Add(file);
            }

            // The percentage is computed in long arithmetic, and only changes are reported. For
            // example, after 3 of 7 files the value is 300 / 7 = 42. An empty manifest never
            // reaches this line, so it never divides by zero.
            var percent = (int)(++verifiedFiles * 100L / manifest.Files.Count);
            if (percent != lastProgress)
            {
                lastProgress = percent;
                progress?.Report(new UpdateProgress("Verificando arquivos locais...", percent, LauncherPhase.Verification, 0, 0, verifiedFiles, manifest.Files.Count));
            }
        }

        // Paths are normalised to forward slashes and compared without case. This way "a\b.dll" in
        // the old state matches "a/b.dll" in the manifest and is not deleted.
        var currentPaths = manifest.Files
            .Select(file => file.Path.Replace('\\', '/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A file is deleted only if the old state listed it, the manifest has dropped it, it is
        // not IfMissing, and it is still on disk.
        var deletions = previous?.Files
            .Where(file => !currentPaths.Contains(file.Path.Replace('\\', '/')))
            .Where(file => file.InstallMode != InstallModes.IfMissing)
            .Where(file => File.Exists(paths.ResolveManagedPath(file.Path)))
            .ToArray() ?? Array.Empty<ManifestFile>();
        var totalFileBytes = downloads.Sum(file => file.Size);
        // The same package rule as the fresh install, but it counts only the files that need
        // downloading.
        var useFullPackage =
            downloads.Count >= 100 &&
            manifest.Package is not null &&
            manifest.Package.Size < totalFileBytes;

        return new UpdatePlan(manifest, previous, downloads, deletions, previous?.Version ?? ReadLegacyVersion(), useFullPackage);
    }

    /// <summary>
    /// Runs the whole apply step on a thread-pool thread, so the blocking zip extraction and file
    /// I/O stay off the caller's context.
    /// </summary>
    public Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        return Task.Run(() => ApplyOnWorkerAsync(plan, progress, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Runs the update in this order: check the client, clear generated data, download into
    /// staging, delete dropped files, move new folders, move files, and write the state. Each live
    /// change is recorded in the applied list first, so the catch can undo it.
    /// </summary>
    private async Task ApplyOnWorkerAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        var clientExecutable = paths.ResolveManagedPath(plan.Manifest.EntryPoint);
        if (IsClientRunning(clientExecutable))
        {
            throw new InvalidOperationException("Feche o client do Pelneren antes de atualizar.");
        }

        // The folder name is the cleaned version followed by a UTC timestamp to the second. The
        // staging and backup folders share this name.
        var updateId = $"{SanitizeSegment(plan.Manifest.Version)}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
        var stagingRoot = Path.Combine(paths.StagingRoot, updateId);
        var backupRoot = Path.Combine(paths.BackupRoot, updateId);
        Directory.CreateDirectory(stagingRoot);
        Directory.CreateDirectory(backupRoot);
        var applied = new List<AppliedFile>();

        try
        {
            if (plan.Downloads.Count > 0)
            {
                progress?.Report(new UpdateProgress("Baixando cliente...", 0, LauncherPhase.Downloading, 0, plan.DownloadBytes, 0, 0));
                // This runs only when something will be downloaded. Its deletions are not recorded
                // in the applied list, so a rollback does not bring them back.
                ClearGeneratedData();
            }

            if (plan.UseFullPackage)
            {
                await DownloadAndExtractPackageAsync(plan, stagingRoot, progress, cancellationToken);
            }
            else
            {
                await DownloadFilesAsync(plan, stagingRoot, progress, cancellationToken);
            }

            var totalOperations = plan.Downloads.Count + plan.Deletions.Count;
            var operationsDone = 0;
            var installStartPercent = plan.UseFullPackage ? ExtractionProgressEnd : 0;
            var lastPercent = -1;
            // An early report with zero operations moves the bar to the start of the install
            // range, which is 70 after a package or 0 otherwise.
            ReportInstall(progress, 0, totalOperations, installStartPercent, ref lastPercent);

            foreach (var file in plan.Deletions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var destination = paths.ResolveManagedPath(file.Path);
                // The backup is taken before the delete. A rollback then copies the file back from
                // the backup folder.
                applied.Add(BackupForChange(destination, backupRoot, file.Path));
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                    // Removes folders that the delete leaves empty, climbing up but never removing
                    // the install root itself.
                    DeleteEmptyParentDirectories(Path.GetDirectoryName(destination), paths.InstallRoot);
                }

                operationsDone++;
                ReportInstall(progress, operationsDone, totalOperations, installStartPercent, ref lastPercent);
            }

            // Only a fresh install that uses the package moves whole folders. When a previous
            // state exists, every file goes through the per-file loop below.
            var movedDirectories = plan.UseFullPackage && plan.PreviousState is null
                ? MoveNewDirectories(plan.Downloads, stagingRoot, applied, cancellationToken)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The set holds file paths, so this adds one completed operation for each file moved
            // with its folder.
            operationsDone += movedDirectories.Count;
            ReportInstall(progress, operationsDone, totalOperations, installStartPercent, ref lastPercent);

            foreach (var file in plan.Downloads)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (movedDirectories.Contains(file.Path))
                {
                    continue;
                }

                var destination = paths.ResolveManagedPath(file.Path);
                var source = ResolveUnderRoot(stagingRoot, file.Path);
                // This is checked again at apply time. An IfMissing file that exists now is kept,
                // even though it was downloaded, and counts as done.
                if (file.InstallMode == InstallModes.IfMissing && File.Exists(destination))
                {
                    operationsDone++;
                    ReportInstall(progress, operationsDone, totalOperations, installStartPercent, ref lastPercent);
                    continue;
                }

                applied.Add(BackupForChange(destination, backupRoot, file.Path));
                // An empty folder that has the file's name is removed so the file can take its
                // place. A folder with contents stops the update, and the catch rolls back.
                if (Directory.Exists(destination))
                {
                    if (Directory.EnumerateFileSystemEntries(destination).Any())
                    {
                        throw new IOException("Uma pasta com dados não gerenciados impede a instalação de " + file.Path + ".");
                    }

                    Directory.Delete(destination);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(source, destination, overwrite: true);
                operationsDone++;
                ReportInstall(progress, operationsDone, totalOperations, installStartPercent, ref lastPercent);
            }

            // The state is written only after every file is in place. If anything above fails, the
            // old state file stays and the next plan checks again.
            var newState = new InstalledState
            {
                Version = plan.Manifest.Version,
                Files = plan.Manifest.Files
            };
            await WriteStateAtomicallyAsync(newState, cancellationToken);
            progress?.Report(new UpdateProgress("Atualização instalada.", 100, LauncherPhase.Installing, 0, 0, totalOperations, totalOperations));
        }
        catch
        {
            Rollback(applied);
            throw;
        }
        finally
        {
            TryDeleteDirectory(stagingRoot);
        }
    }

    /// <summary>
    /// Downloads each planned file into staging by its SHA-256 name under the content base URL. It
    /// writes to a ".part" file, checks the size and hash, and only then renames the file to its
    /// staged path.
    /// </summary>
    private async Task DownloadFilesAsync(
        UpdatePlan plan,
        string stagingRoot,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The total is at least 1, so the percentage division below cannot divide by zero when
        // every planned file is empty.
        var totalBytes = Math.Max(plan.DownloadBytes, 1);
        var completedBytes = 0L;
        var completedFiles = 0;
        var buffer = new byte[128 * 1024];
        var reportClock = Stopwatch.StartNew();

        foreach (var file in plan.Downloads)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = ResolveUnderRoot(stagingRoot, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var partialPath = destination + ".part";
            var uri = new Uri(plan.Manifest.ContentBaseUrl + Uri.EscapeDataString(file.Sha256));
            var allowLoopbackHttp = allowInsecureLocalhost &&
                string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                uri.IsLoopback;
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !allowLoopbackHttp)
            {
                throw new InvalidOperationException("O manifesto tentou baixar conteúdo fora de HTTPS.");
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            using (var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
            {
                long currentFileBytes = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    currentFileBytes += read;
                    var current = completedBytes + currentFileBytes;
                    // Reports are limited to one every 100 ms, plus one when the last byte
                    // arrives. The file count sent here counts only files already finished.
                    if (reportClock.ElapsedMilliseconds >= 100 || current == totalBytes)
                    {
                        progress?.Report(new UpdateProgress(
                            "Baixando cliente...",
                            (int)Math.Clamp(current * 100 / totalBytes, 0, 100),
                            LauncherPhase.Downloading,
                            current,
                            totalBytes,
                            completedFiles,
                            plan.Downloads.Count));
                        reportClock.Restart();
                    }
                }

                await target.FlushAsync(cancellationToken);
                // The size is checked before the hash, so a truncated or too-long body fails with
                // a clear message.
                if (currentFileBytes != file.Size)
                {
                    throw new InvalidDataException("Tamanho inválido após baixar " + file.Path + ".");
                }
            }

            var checksum = await HashService.ComputeSha256Async(partialPath, cancellationToken);
            if (!string.Equals(checksum, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Hash inválido após baixar " + file.Path + ".");
            }

            File.Move(partialPath, destination, overwrite: true);
            completedBytes += file.Size;
            completedFiles++;
        }
    }

    /// <summary>
    /// Downloads the zip while hashing it, checks its size and SHA-256, and then extracts only the
    /// planned entries into staging, hashing each one. Every planned file must be present exactly
    /// once.
    /// </summary>
    private async Task DownloadAndExtractPackageAsync(
        UpdatePlan plan,
        string stagingRoot,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        var package = plan.Manifest.Package ?? throw new InvalidOperationException("O manifesto não contém o pacote completo.");
        var uri = new Uri(package.Url);
        EnsureAllowedDownloadUri(uri);
        var packagePath = Path.Combine(stagingRoot, "client-package.zip.part");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var downloadedBytes = 0L;
        var buffer = new byte[128 * 1024];
        // This hash object is used for the whole package first. After GetHashAndReset it is reused
        // for each extracted entry.
        using var checksum = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var reportClock = Stopwatch.StartNew();
        using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        using (var target = new FileStream(packagePath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
        {
            while (true)
            {
                var read = await source.ReadAsync(buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }

                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                checksum.AppendData(buffer, 0, read);
                downloadedBytes += read;
                // Reports at most every 100 ms, and once more when the byte count reaches the
                // declared package size.
                if (reportClock.ElapsedMilliseconds >= 100 || downloadedBytes == package.Size)
                {
                    progress?.Report(new UpdateProgress(
                        "Baixando pacote compactado...",
                        (int)Math.Clamp(downloadedBytes * 100 / package.Size, 0, 100),
                        LauncherPhase.Downloading,
                        downloadedBytes,
                        package.Size,
                        0,
                        1));
                    reportClock.Restart();
                }
            }

            await target.FlushAsync(cancellationToken);
        }

        if (downloadedBytes != package.Size)
        {
            throw new InvalidDataException("O pacote completo foi baixado com tamanho inválido.");
        }

        var packageChecksum = Convert.ToHexString(checksum.GetHashAndReset());
        if (!string.Equals(packageChecksum, package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("O pacote completo foi baixado com hash inválido.");
        }

        var manifestFiles = plan.Downloads.ToDictionary(
            file => file.Path.Replace('\\', '/'),
            StringComparer.OrdinalIgnoreCase);
        var extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var totalExtractBytes = Math.Max(plan.Downloads.Sum(file => file.Size), 1L);
        var extractedBytes = 0L;
        var lastPercent = 0;
        progress?.Report(new UpdateProgress("Descompactando cliente...", 0, LauncherPhase.Installing, 0, 0, 0, 0));
        using (var archive = ZipFile.OpenRead(packagePath))
        {
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var normalized = entry.FullName.Replace('\\', '/').TrimStart('/');
                // Entries that are not planned downloads are skipped, so the zip may contain files
                // that are already up to date.
                if (!manifestFiles.TryGetValue(normalized, out var expected))
                {
                    continue;
                }
                // A repeated path, or a declared length that differs from the manifest, is
                // rejected before anything is written.
                if (!extracted.Add(normalized) || entry.Length != expected.Size)
                {
                    throw new InvalidDataException("Entrada inválida no pacote: " + normalized);
                }

                var destination = ResolveUnderRoot(stagingRoot, normalized);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var source = entry.Open();
                using var target = File.Create(destination);
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var read = source.Read(buffer);
                    if (read == 0)
                    {
                        break;
                    }

                    target.Write(buffer, 0, read);
                    checksum.AppendData(buffer, 0, read);
                    extractedBytes += read;
                    // Maps extracted bytes onto 0 to 70. For example, 300 of 600 bytes gives 300 *
                    // 70 / 600 = 35. Only an increase is reported.
                    var percent = (int)Math.Clamp(extractedBytes * ExtractionProgressEnd / totalExtractBytes, 0, ExtractionProgressEnd);
                    if (percent > lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Report(new UpdateProgress("Descompactando cliente...", percent, LauncherPhase.Installing, 0, 0, 0, 0));
                    }
                }

                // This also resets the hash, ready for the next entry.
                var actual = Convert.ToHexString(checksum.GetHashAndReset());
                if (!string.Equals(actual, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Hash inválido ao descompactar " + normalized + ".");
                }
            }
        }

        // Every planned download must have been extracted. A missing one fails here, before any
        // live file is touched.
        if (extracted.Count != manifestFiles.Count)
        {
            throw new InvalidDataException("O pacote completo não contém todos os arquivos necessários.");
        }

        File.Delete(packagePath);
    }

    /// <summary>
    /// On a fresh package install, moves each top-level staged folder into the install root in one
    /// operation, for example "data" for "data/a.bin" and "data/b/c.bin". Files at the top level
    /// are left to the per-file loop.
    /// </summary>
    private HashSet<string> MoveNewDirectories(
        IReadOnlyList<ManifestFile> downloads,
        string stagingRoot,
        List<AppliedFile> applied,
        CancellationToken cancellationToken)
    {
        var moved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in downloads
            .Select(file => (file.Path, Parts: file.Path.Split(['/', '\\'], 2)))
            .Where(file => file.Parts.Length == 2)
            .GroupBy(file => file.Parts[0], StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = paths.ResolveManagedPath(directory.Key);
            // A folder that already exists at the destination is left to the per-file loop, so
            // existing content is never replaced as a whole.
            if (Directory.Exists(destination) || File.Exists(destination))
            {
                continue;
            }

            // Each file is recorded with Existed false and no backup, so a rollback deletes the
            // moved files one by one.
            var backups = directory.Select(file => new AppliedFile(paths.ResolveManagedPath(file.Path), string.Empty, false)).ToArray();
            try
            {
                Directory.Move(ResolveUnderRoot(stagingRoot, directory.Key), destination);
            }
            catch (IOException)
            {
                // If the move fails, for example across volumes, those files stay unmarked and are
                // installed one at a time.
                continue;
            }

            applied.AddRange(backups);
            foreach (var file in directory)
            {
                moved.Add(file.Path);
            }
        }

        return moved;
    }

    private void EnsureAllowedDownloadUri(Uri downloadUri)
    {
        var allowLoopbackHttp = allowInsecureLocalhost &&
            string.Equals(downloadUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            downloadUri.IsLoopback;
        if (!string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !allowLoopbackHttp)
        {
            throw new InvalidOperationException("O manifesto tentou baixar conteúdo fora de HTTPS.");
        }
    }

    /// <summary>
    /// Returns null when the file is missing or is not valid JSON. Errors other than JsonException
    /// are passed to the caller.
    /// </summary>
    private async Task<InstalledState?> LoadStateAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(paths.StateFile))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(paths.StateFile);
            return await JsonSerializer.DeserializeAsync<InstalledState>(stream, JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes to a ".tmp" file and then renames it over the state file. A reader sees either the
    /// old state or the whole new one.
    /// </summary>
    private async Task WriteStateAtomicallyAsync(InstalledState state, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(paths.StateRoot);
        var temporary = paths.StateFile + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOptions, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }

        File.Move(temporary, paths.StateFile, overwrite: true);
    }

    /// <summary>
    /// Reads the "version" property of version/version.json under the install root. A missing file,
    /// missing property, non-string value or parse error gives "0.0.0".
    /// </summary>
    private string ReadLegacyVersion()
    {
        var path = Path.Combine(paths.InstallRoot, "version", "version.json");
        try
        {
            if (!File.Exists(path))
            {
                return "0.0.0";
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("version", out var version)
                ? version.GetString() ?? "0.0.0"
                : "0.0.0";
        }
        catch
        {
            return "0.0.0";
        }
    }

    /// <summary>
    /// Finds processes with the executable's name, or all three LTC names when the executable is
    /// LTC. A process counts only if its main module is in the same folder. A process whose module
    /// cannot be read counts as running.
    /// </summary>
    private static bool IsClientRunning(string clientExecutable)
    {
        var name = Path.GetFileNameWithoutExtension(clientExecutable);
        var processNames = string.Equals(name, "LTC", StringComparison.OrdinalIgnoreCase)
            ? new[] { "LTC", "LTCClient", "LTCBackup" }
            : new[] { name };
        return processNames.SelectMany(Process.GetProcessesByName).Any(process =>
        {
            try
            {
                var modulePath = process.MainModule?.FileName;
                return string.Equals(Path.GetDirectoryName(modulePath), Path.GetDirectoryName(clientExecutable), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
            finally
            {
                process.Dispose();
            }
        });
    }

    /// <summary>
    /// Copies an existing destination into the backup folder, under the same relative path. The
    /// record notes whether the file existed, so a rollback can either restore it or delete it.
    /// </summary>
    private static AppliedFile BackupForChange(string destination, string backupRoot, string relativePath)
    {
        var existed = File.Exists(destination);
        var backupPath = ResolveUnderRoot(backupRoot, relativePath);
        if (existed)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
            File.Copy(destination, backupPath, overwrite: true);
        }

        return new AppliedFile(destination, backupPath, existed);
    }

    /// <summary>
    /// Undoes the changes newest first. A file that existed is copied back from its backup, and a
    /// file that was new is deleted. Each step's errors are ignored so the rest still run.
    /// </summary>
    private static void Rollback(IEnumerable<AppliedFile> applied)
    {
        foreach (var change in applied.Reverse())
        {
            try
            {
                if (change.Existed && File.Exists(change.BackupPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(change.DestinationPath)!);
                    File.Copy(change.BackupPath, change.DestinationPath, overwrite: true);
                }
                else if (!change.Existed && File.Exists(change.DestinationPath))
                {
                    File.Delete(change.DestinationPath);
                }
            }
            catch
            {
                // O rollback melhora o estado, mas não pode mascarar a falha original.
            }
        }
    }

    /// <summary>
    /// Combines and normalises the path, then requires the result to start with the root plus a
    /// separator. For example, "../x" from root C:\stage resolves to C:\x and throws. A relative
    /// path that resolves to the root itself also throws.
    /// </summary>
    internal static string ResolveUnderRoot(string rootPath, string relativePath)
    {
        var root = Path.GetFullPath(rootPath) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(rootPath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Caminho inválido: " + relativePath);
        }

        return fullPath;
    }

    /// <summary>
    /// Replaces each character that is not allowed in a file name with '_', so the version can be
    /// used as a folder name.
    /// </summary>
    private static string SanitizeSegment(string value)
    {
        return string.Concat(value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
    }

    /// <summary>
    /// Maps completed operations onto startPercent to 99 and reports only changes. For example,
    /// with start 70, 15 of 30 done gives 70 + 15 * 29 / 30 = 84. Zero operations gives
    /// startPercent. The final 100 is reported by the caller.
    /// </summary>
    private static void ReportInstall(
        IProgress<UpdateProgress>? progress,
        int completed,
        int total,
        int startPercent,
        ref int lastPercent)
    {
        var denominator = Math.Max(total, 1);
        var percent = startPercent + (int)((long)completed * (99 - startPercent) / denominator);
        if (percent == lastPercent)
        {
            return;
        }

        lastPercent = percent;
        progress?.Report(new UpdateProgress("Aplicando arquivos...", percent, LauncherPhase.Installing, 0, 0, completed, total));
    }

    /// <summary>
    /// Any error while deleting is ignored.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing for LTC installs. Otherwise it deletes the cache path and clears conf, except
    /// for config.ini inside it. If conf is a file rather than a folder, only that file is deleted.
    /// </summary>
    private void ClearGeneratedData()
    {
        if (paths.IsLtc)
        {
            return;
        }

        DeleteGeneratedPath(paths.ResolveManagedPath("cache"));
        var conf = paths.ResolveManagedPath("conf");
        if (File.Exists(conf))
        {
            File.Delete(conf);
            return;
        }

        if (!Directory.Exists(conf))
        {
            return;
        }

        foreach (var child in Directory.EnumerateFileSystemEntries(conf))
        {
            if (!string.Equals(Path.GetFileName(child), "config.ini", StringComparison.OrdinalIgnoreCase))
            {
                DeleteGeneratedPath(child);
            }
        }
    }

    /// <summary>
    /// Deletes a file, or a folder recursively. A linked folder is deleted without recursion, so
    /// only the link itself is removed and not the contents it points to.
    /// </summary>
    private static void DeleteGeneratedPath(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
            return;
        }

        if (Directory.Exists(path))
        {
            var info = new DirectoryInfo(path);
            info.Delete(recursive: (info.Attributes & FileAttributes.ReparsePoint) == 0);
        }
    }

    /// <summary>
    /// Climbs upward, deleting each empty folder. It stops at the first folder that is not empty,
    /// at the root itself, or at a path outside the root.
    /// </summary>
    private static void DeleteEmptyParentDirectories(string? directory, string stopAtRoot)
    {
        var root = Path.GetFullPath(stopAtRoot).TrimEnd(Path.DirectorySeparatorChar);
        var current = Path.GetFullPath(directory!).TrimEnd(Path.DirectorySeparatorChar);
        while (!string.Equals(current, root, StringComparison.OrdinalIgnoreCase) &&
               current.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
               Directory.Exists(current) &&
               !Directory.EnumerateFileSystemEntries(current).Any())
        {
            Directory.Delete(current);
            var parent = Path.GetDirectoryName(current);
            if (parent is null)
            {
                break;
            }

            current = parent.TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    /// <summary>
    /// One live change that can be undone. It records the installed path, where its backup copy is,
    /// and whether the file existed before the change.
    /// </summary>
    private sealed record AppliedFile(string DestinationPath, string BackupPath, bool Existed);
}
