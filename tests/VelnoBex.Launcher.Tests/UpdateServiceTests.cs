/*
 * Checks how UpdateService compares a manifest with what is on disk and in the saved state file,
 * what it deletes or downloads, when it picks the full package, and how it resets a folder for
 * repair. Each test gets its own temporary folder, and Dispose removes it recursively.
 */
using System.Security.Cryptography;
using System.Text;
using VelnoBex.Launcher.Models;
using VelnoBex.Launcher.Services;

namespace VelnoBex.Launcher.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly string root = TestSite.NewFolder();

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Builds a manifest entry whose Size is the UTF-8 byte count of the text and whose Sha256 is
    /// lowercase hex, so it matches a file written with that same text.
    /// </summary>
    private static ManifestFile Entry(string path, string text, string mode = InstallModes.Replace) => new()
    {
        Path = path,
        Size = Encoding.UTF8.GetByteCount(text),
        Sha256 = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(value => value.ToString("x2"))),
        InstallMode = mode,
    };

    private void Install(string path, string text) => TestSite.Write(Path.Combine(root, path), text);

    [Fact]
    public async Task BuildPlanDownloadsChangedFilesAndDeletesDroppedOnes()
    {
        Install("same.txt", "igual");
        Install("size.txt", "curto");
        Install("hash.txt", "abcde");
        Install("conf/config.ini", "editado pelo jogador");
        Install("dropped.txt", "antigo");
        Install("dropped.ini", "antigo");
        var paths = new LauncherPaths(root);
        // The previous state lists three files: dropped.txt, which must be deleted; dropped.ini,
        // marked ifMissing, which must be kept; and gone.txt, which is already absent from disk.
        TestSite.Write(paths.StateFile, "{ \"Version\": \"1.0.0\", \"Files\": [ { \"Path\": \"dropped.txt\" }, { \"Path\": \"dropped.ini\", \"InstallMode\": \"ifMissing\" }, { \"Path\": \"gone.txt\" } ] }");
        var manifest = new UpdateManifest
        {
            Version = "2.0.0",
            Files = [Entry("same.txt", "igual"), Entry("size.txt", "mais longo"), Entry("hash.txt", "vwxyz"), Entry("conf/config.ini", "padrão", InstallModes.IfMissing), Entry("new.txt", "novo")],
        };

        var plan = await new UpdateService(paths).BuildPlanAsync(manifest, null, CancellationToken.None);

        // same.txt matches and is skipped. size.txt differs in length and hash.txt differs only in
        // hash (five bytes each). conf/config.ini already exists and is IfMissing, so the player's
        // edits are kept. new.txt is absent.
        Assert.Equal(["size.txt", "hash.txt", "new.txt"], plan.Downloads.Select(file => file.Path));
        Assert.Equal(["dropped.txt"], plan.Deletions.Select(file => file.Path));
        // The installed version comes from the state file, not the manifest.
        Assert.Equal("1.0.0", plan.InstalledVersion);
        Assert.False(plan.UseFullPackage);
    }

    [Fact]
    public async Task BuildPlanReadsTheLegacyVersionWithoutState()
    {
        // Without a state file, the version is read from version/version.json, and PreviousState
        // stays null.
        Install("version/version.json", "{ \"version\": \"1.9.0\" }");
        var plan = await new UpdateService(new LauncherPaths(root)).BuildPlanAsync(new UpdateManifest { Files = [Entry("a.txt", "a")] }, null, CancellationToken.None);
        Assert.Equal("1.9.0", plan.InstalledVersion);
        Assert.Null(plan.PreviousState);
    }

    [Theory]
    [InlineData(100, 1000, true)]
    [InlineData(99, 1000, false)]
    [InlineData(100, 100_000, false)]
    public async Task FullPackageNeedsAHundredFilesAndASmallerPackage(int count, long packageSize, bool expected)
    {
        // Each file is 1000 bytes, so 100 files total 100,000. A 1000-byte package is used, 99
        // files is too few, and a 100,000-byte package is not smaller than the files.
        var manifest = new UpdateManifest
        {
            Package = new ManifestPackage { Size = packageSize },
            Files = Enumerable.Range(0, count).Select(index => Entry($"data/{index}.txt", new string('x', 1000))).ToArray(),
        };
        var service = new UpdateService(new LauncherPaths(root));
        // The folder is empty, so a fresh plan and a computed plan must agree.
        Assert.Equal(expected, service.CreateFreshInstallPlan(manifest).UseFullPackage);
        Assert.Equal(expected, (await service.BuildPlanAsync(manifest, null, CancellationToken.None)).UseFullPackage);
    }

    [Fact]
    public void RepairEmptiesTheInstallFolderOrCreatesIt()
    {
        Install("bin/client.exe", "x");
        Install("launcher/state.json", "{}");
        // Repair deletes everything, the launcher state file included, but keeps the root folder
        // itself.
        new UpdateService(new LauncherPaths(root)).ResetInstallationForRepair("LTC.exe");
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));

        var missing = Path.Combine(root, "LTC");
        // When the folder does not exist, repair creates it instead of failing.
        new UpdateService(new LauncherPaths(missing)).ResetInstallationForRepair("LTC.exe");
        Assert.True(Directory.Exists(missing));
    }

    [Fact]
    public void RemoveStaleClientUpdateMarkerDeletesForcePatch()
    {
        Install("FORCE_PATCH", "");
        new UpdateService(new LauncherPaths(root)).RemoveStaleClientUpdateMarker();
        Assert.False(File.Exists(Path.Combine(root, "FORCE_PATCH")));
    }
}
