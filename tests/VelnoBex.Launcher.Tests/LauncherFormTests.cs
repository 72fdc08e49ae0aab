/*
 * Runs the whole Play path on a real form. A TestSite serves the client, the install folder is a
 * randomly named folder beside the test binaries, APPDATA points at the site's folder, and the
 * Jogar button is pressed with Enter on the window thread. The test then waits for the client's
 * log and checks that the client ran from the install folder. It also checks that the minimap
 * module was installed and that the map and its sidecar landed in the LTC Config cache folder.
 */
using VelnoBex.Launcher.Configuration;
using VelnoBex.Launcher.Controls;

namespace VelnoBex.Launcher.Tests;

public sealed class LauncherFormTests
{
    [Fact]
    public void PlayInstallsTheClientPlacesTheMapAndStartsIt()
    {
        // A minimap module that mentions launcher-minimap.json makes Play use the LTC Config
        // folder and copy the sidecar too.
        using var site = new TestSite(new Dictionary<string, string> { ["modules/game_minimap/minimap.lua"] = "-- launcher-minimap.json" }, withClient: true);
        var installName = "LTC-" + Guid.NewGuid().ToString("N");
        var install = Path.Combine(AppContext.BaseDirectory, installName);
        var log = Path.Combine(install, "client-started.log");
        var settings = new LauncherSettings { LtcManifestUrl = site.Api + "ltc-manifest.php", LatestNewsUrl = site.Api + "news.php", LtcInstallDirectoryName = installName, AllowInsecureLocalhost = true };
        var appData = Environment.GetEnvironmentVariable("APPDATA");
        Environment.SetEnvironmentVariable("APPDATA", site.Root);
        var form = TestSite.OnWindowThread(() =>
        {
            var form = new LauncherForm(settings);
            form.Show();
            var play = form.Controls.OfType<CommandPanel>().Single().Controls.Cast<Control>().Single(button => button.Text == "Jogar");
            TestSite.Raise(play, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            return form;
        });
        try
        {
            // Play runs asynchronously on the window thread, so the test polls for the client's
            // log. If one minute passes first, the assertions below fail instead.
            SpinWait.SpinUntil(() => File.Exists(log) && new FileInfo(log).Length > 0, TimeSpan.FromMinutes(1));
            Assert.StartsWith(install, File.ReadAllText(log));
            Assert.Equal("-- launcher-minimap.json", File.ReadAllText(Path.Combine(install, "modules/game_minimap/minimap.lua")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(install, "data/cache/minimap.otmm")), File.ReadAllBytes(Path.Combine(site.Root, "LTC Config", "minimap.otmm")));
            Assert.True(File.Exists(Path.Combine(site.Root, "LTC Config", "launcher-minimap.json")));
        }
        finally
        {
            // The form lives on the window thread, so it is closed there. Closing cancels any work
            // still running before the install folder is deleted.
            TestSite.OnWindowThread(() => { form.Close(); return 0; });
            Environment.SetEnvironmentVariable("APPDATA", appData);
            Directory.Delete(install, recursive: true);
        }
    }
}
