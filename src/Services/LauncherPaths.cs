/*
 * Derives each on-disk location of one channel's installation from a single root, made absolute
 * once at construction. The launcher's state file, staging folder and backup folder live under a
 * launcher subfolder of that root. The profile constructor places the root beside the launcher
 * executable and flags the LTC channel by its id.
 */
using VelnoBex.Launcher.Configuration;

namespace VelnoBex.Launcher.Services;

public sealed class LauncherPaths(string installRoot, bool isLtc = false)
{
    public LauncherPaths(ClientChannelProfile profile)
        : this(Path.Combine(AppContext.BaseDirectory, profile.InstallDirectoryName), profile.Id == LauncherSettings.LtcChannelId)
    {
    }

    public string InstallRoot { get; } = Path.GetFullPath(installRoot);
    public string StateRoot => Path.Combine(InstallRoot, "launcher");
    public string StateFile => Path.Combine(StateRoot, "state.json");
    public string StagingRoot => Path.Combine(StateRoot, "staging");
    public string BackupRoot => Path.Combine(StateRoot, "backup");
    public string DataDirectory => Path.Combine(InstallRoot, "data");
    public bool IsLtc { get; } = isLtc;

    public string ResolveManagedPath(string relativePath) => UpdateService.ResolveUnderRoot(InstallRoot, relativePath);
}
