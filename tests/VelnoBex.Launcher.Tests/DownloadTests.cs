/*
 * Exercises Endpoints, UpdateService and StartupMap against a local TestSite that serves a given
 * set of client files. Each test installs into its own temporary folder, which is deleted
 * afterwards. The tests cover planning and applying over an existing install, rollback on a bad
 * download or a blocked target, and the full package on a fresh install. They also cover the
 * startup map's conditional download, refusal of a bad map configuration, and the choice of the
 * client's map cache folder.
 */
using VelnoBex.Launcher.Configuration;
using VelnoBex.Launcher.Models;
using VelnoBex.Launcher.Services;

namespace VelnoBex.Launcher.Tests;

public sealed class DownloadTests : IDisposable
{
    private readonly string root = TestSite.NewFolder();

    public void Dispose() => Directory.Delete(root, recursive: true);

    private static Task<UpdateManifest> ReadManifestAsync(TestSite site) =>
        Endpoints.ReadAsync<UpdateManifest>(new Uri(site.Api + "ltc-manifest.php"), "o manifesto", CancellationToken.None);

    private string Installed(string path) => File.ReadAllText(Path.Combine(root, path));

    [Fact]
    public async Task ReadAsyncReadsTheNewsAndRefusesAMissingPage()
    {
        using var site = new TestSite(new Dictionary<string, string>());
        var news = await Endpoints.ReadAsync<LatestNews>(new Uri(site.Api + "news.php"), "a notícia", CancellationToken.None);
        Assert.Equal(("Título", "https://game-server.example/news/1"), (news.Title, news.Url));
        // The missing page returns a failure status, which reaches the caller as an
        // UpdateException naming what was being read.
        var error = await Assert.ThrowsAsync<UpdateException>(() => Endpoints.ReadAsync<LatestNews>(new Uri(site.Api + "nada.php"), "a notícia", CancellationToken.None));
        Assert.Contains("a notícia", error.Message);
    }

    [Fact]
    public async Task ApplyInstallsThePlanFileByFileAndClearsGeneratedData()
    {
        // a.txt must be replaced. old.txt is listed in the previous state but not served, so it
        // must be deleted. cache and keys.ini are generated data that must be cleared.
        // conf/config.ini must keep the player's copy even though the site serves another.
        using var site = new TestSite(new Dictionary<string, string> { ["data/a.txt"] = "novo a", ["conf/config.ini"] = "padrão" });
        TestSite.Write(Path.Combine(root, "data/a.txt"), "velho");
        TestSite.Write(Path.Combine(root, "data/old.txt"), "removido");
        TestSite.Write(Path.Combine(root, "cache/x.bin"), "cache");
        TestSite.Write(Path.Combine(root, "conf/config.ini"), "do jogador");
        TestSite.Write(Path.Combine(root, "conf/keys.ini"), "gerado");
        var paths = new LauncherPaths(root, isLtc: false);
        // The previous state lists only old.txt, which tells the plan which files the launcher
        // installed before.
        TestSite.Write(paths.StateFile, "{ \"Version\": \"1.0.0\", \"Files\": [ { \"Path\": \"data/old.txt\" } ] }");
        var service = new UpdateService(paths, allowInsecureLocalhost: true);

        await service.ApplyAsync(await service.BuildPlanAsync(await ReadManifestAsync(site), null, CancellationToken.None), null, CancellationToken.None);

        Assert.Equal(("novo a", "do jogador"), (Installed("data/a.txt"), Installed("conf/config.ini")));
        Assert.False(File.Exists(Path.Combine(root, "data/old.txt")));
        Assert.False(Directory.Exists(Path.Combine(root, "cache")) || File.Exists(Path.Combine(root, "conf/keys.ini")));
        var state = await service.GetInstalledStateAsync(CancellationToken.None);
        // Version 2.0.0 comes from the site itself, not from the dictionary given to it.
        Assert.Equal("2.0.0", state!.Version);
        Assert.Equal(3, state.Files.Count);
    }

    [Fact]
    public async Task ApplyFailsAndRollsBackOnABadDownloadOrABlockedInstall()
    {
        using var site = new TestSite(new Dictionary<string, string> { ["a.txt"] = "novo a", ["b.txt"] = "novo b" });
        TestSite.Write(Path.Combine(root, "a.txt"), "velho");
        var service = new UpdateService(new LauncherPaths(root, isLtc: true), allowInsecureLocalhost: true);
        var plan = await service.BuildPlanAsync(await ReadManifestAsync(site), null, CancellationToken.None);

        // The plan was built while b.txt was served as "novo b". Changing the served file makes
        // the download disagree with the plan, so the apply throws InvalidDataException, a.txt
        // keeps "velho" and no state is recorded.
        File.WriteAllText(Path.Combine(site.Root, "client", "b.txt"), "novo B");
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ApplyAsync(plan, null, CancellationToken.None));
        Assert.Equal("velho", Installed("a.txt"));
        Assert.Null(await service.GetInstalledStateAsync(CancellationToken.None));

        File.WriteAllText(Path.Combine(site.Root, "client", "b.txt"), "novo b");
        // With the content restored, the same plan is applied again, but a folder now stands where
        // b.txt must go. Installing is blocked with an IOException, and a.txt is again rolled
        // back.
        TestSite.Write(Path.Combine(root, "b.txt", "dados.txt"), "não gerenciado");
        await Assert.ThrowsAsync<IOException>(() => service.ApplyAsync(plan, null, CancellationToken.None));
        Assert.Equal("velho", Installed("a.txt"));
    }

    [Fact]
    public async Task FreshInstallOfAHundredFilesTakesThePackage()
    {
        // 120 files spread over data/0, data/1 and data/2 by index mod 3, each a line repeated 80
        // times. For this set the fresh plan uses the full package instead of single downloads.
        var files = Enumerable.Range(0, 120).ToDictionary(index => $"data/{index % 3}/{index}.txt", index => string.Concat(Enumerable.Repeat($"linha {index};", 80)));
        using var site = new TestSite(files);
        var service = new UpdateService(new LauncherPaths(root, isLtc: true), allowInsecureLocalhost: true);
        var plan = service.CreateFreshInstallPlan(await ReadManifestAsync(site));
        Assert.True(plan.UseFullPackage);

        await service.ApplyAsync(plan, null, CancellationToken.None);

        Assert.All(files, file => Assert.Equal(file.Value, Installed(file.Key)));
        Assert.Equal("2.0.0", (await service.GetInstalledStateAsync(CancellationToken.None))!.Version);
    }

    [Fact]
    public async Task RefreshDownloadsTheMapOnceAndKeepsItOnNotModified()
    {
        using var site = new TestSite(new Dictionary<string, string>());
        var paths = new LauncherPaths(root);
        // Only the manifest address is given. The map's server configuration is found from that
        // address.
        var settings = new LauncherSettings { LtcManifestUrl = site.Api + "ltc-manifest.php", AllowInsecureLocalhost = true };

        // The first call downloads the map and writes a minimap.otmm.json sidecar that records the
        // map address, and returns true. The second call returns false and leaves the bytes
        // unchanged.
        Assert.True(await StartupMap.RefreshAsync(paths, settings, LauncherSettings.LtcChannelId, null, CancellationToken.None));
        var map = File.ReadAllBytes(Path.Combine(root, "data/cache/minimap.otmm"));
        Assert.Contains("maps/minimap.otmm", Installed("data/cache/minimap.otmm.json"));

        Assert.False(await StartupMap.RefreshAsync(paths, settings, LauncherSettings.LtcChannelId, null, CancellationToken.None));
        Assert.Equal(map, File.ReadAllBytes(Path.Combine(root, "data/cache/minimap.otmm")));
    }

    [Theory]
    [InlineData("minimapUrl = \"news.php\"")]
    [InlineData("mapa = \"maps/minimap.otmm\"")]
    public async Task RefreshRefusesAnIncompleteMapOrConfiguration(string otmmUrl)
    {
        // The second argument is the site's otmmUrl setting. The first case points minimapUrl at a
        // news page rather than a map; the second uses another key, so no minimapUrl line exists.
        // Both must throw and leave no map file.
        using var site = new TestSite(new Dictionary<string, string>(), otmmUrl);
        var settings = new LauncherSettings { LtcManifestUrl = site.Api + "ltc-manifest.php", AllowInsecureLocalhost = true };
        await Assert.ThrowsAsync<UpdateException>(() => StartupMap.RefreshAsync(new LauncherPaths(root), settings, LauncherSettings.LtcChannelId, null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(root, "data/cache/minimap.otmm")));
    }

    [Theory]
    [InlineData("loadOtmm('launcher-minimap.json')", "LTC Config")]
    [InlineData("loadOtmm('minimap.otmm')", "Launcher Map Cache")]
    public void PrepareCacheDirectoryUsesTheConfigurationFolderOnlyWhenTheModuleImports(string module, string folder)
    {
        var appData = Environment.GetEnvironmentVariable("APPDATA");
        // APPDATA is process-wide, so it is pointed at the temporary root and restored in finally.
        // A module that mentions launcher-minimap.json selects the LTC Config folder and allows
        // importing; any other selects Launcher Map Cache.
        Environment.SetEnvironmentVariable("APPDATA", root);
        try
        {
            TestSite.Write(Path.Combine(root, "modules/game_minimap/minimap.lua"), module);
            var directory = StartupMap.PrepareCacheDirectory(new LauncherPaths(root), out var canImportMap);
            Assert.Equal((folder, folder == "LTC Config"), (Path.GetFileName(directory), canImportMap));
            Assert.True(Directory.Exists(directory));
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPDATA", appData);
        }
    }
}
