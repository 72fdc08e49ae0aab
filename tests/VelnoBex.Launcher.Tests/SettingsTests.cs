/*
 * Checks that LauncherSettings.Load falls back to built-in defaults when no settings file exists,
 * and that it rejects plain-HTTP addresses and folder or executable names that climb out of their
 * folder. Every test writes or deletes the same launcher.settings.json beside the test binaries,
 * so each one clears it before or after use.
 */
using VelnoBex.Launcher.Configuration;

namespace VelnoBex.Launcher.Tests;

public sealed class SettingsTests
{
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "launcher.settings.json");

    [Fact]
    public void LoadWithoutFileGivesTheDefaults()
    {
        // Removes any file left by an earlier test so Load has nothing to read and must fall back
        // to its defaults.
        File.Delete(SettingsPath);
        // A null channel asks GetChannel for the default channel.
        var channel = LauncherSettings.Load().GetChannel(null);
        Assert.Equal("https://game-server.example/client_api/ltc-manifest.php", channel.ManifestUrl);
        Assert.Equal(("LTC", "LTC.exe"), (channel.InstallDirectoryName, channel.ClientExecutable));
    }

    [Theory]
    [InlineData("\"ManifestUrl\": \"http://127.0.0.1:8787/m.php\", \"AllowInsecureLocalhost\": true", null)]
    [InlineData("\"ManifestUrl\": \"http://127.0.0.1:8787/m.php\"", "URL remota")]
    [InlineData("\"LatestNewsUrl\": \"http://game-server.example/news.php\", \"AllowInsecureLocalhost\": true", "URL remota")]
    [InlineData("\"LtcInstallDirectoryName\": \"..\"", "caminhos")]
    [InlineData("\"ClientExecutable\": \"bin/../../client.exe\"", "caminhos")]
    public void LoadRefusesInsecureAddressesAndEscapingPaths(string fields, string? refusal)
    {
        File.WriteAllText(SettingsPath, "{ " + fields + " }");
        try
        {
            var error = Record.Exception(() => LauncherSettings.Load());
            if (refusal is null)
            {
                Assert.Null(error);
            }
            else
            {
                Assert.Contains(refusal, Assert.IsType<InvalidOperationException>(error).Message);
            }
        }
        finally
        {
            // Deleted in finally so a failed assertion can't leave a rejected file for the
            // defaults test.
            File.Delete(SettingsPath);
        }
    }
}
