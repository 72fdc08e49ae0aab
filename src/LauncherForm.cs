/*
 * Runs the launcher window for a single channel profile. The constructor fixes that channel, its
 * install paths and its UpdateService, builds the caption, link and command buttons, and starts a
 * video backdrop when backdrop.mp4 exists. On load it shows the installed version, then tries to
 * fill the news card. Play, repair and open-folder all go through Run, which locks the command
 * buttons and sends progress reports to the status label and progress bar. Run shows any failure
 * as a warning, then unlocks the buttons and refreshes the version. The closing token is passed to
 * every network and update call, and Run checks it before touching the UI again.
 */
using System.Diagnostics;
using System.Drawing;
using VelnoBex.Launcher.Configuration;
using VelnoBex.Launcher.Controls;
using VelnoBex.Launcher.Models;
using VelnoBex.Launcher.Services;

namespace VelnoBex.Launcher;

internal sealed class LauncherForm : Form
{
    private const string CoinsUrl = "https://game-server.example/coins";
    private const string DiscordUrl = "https://game-server.example/discord";
    private const string NewsUrl = "https://game-server.example/news";
    private readonly LauncherSettings settings;
    private readonly ClientChannelProfile channel;
    private readonly LauncherPaths paths;
    private readonly UpdateService updates;
    /// <summary>
    /// Cancelled only in OnFormClosed. After that, Run leaves the buttons alone, and pending reads
    /// see the cancellation.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly Label title = new() { Location = new Point(24, 18), AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 13f, FontStyle.Bold) };
    private readonly LatestNewsCard newsCard = new() { Location = new Point(24, 250), Size = new Size(380, 100) };
    private readonly CommandPanel commands = new() { Location = new Point(24, 430), Size = new Size(600, 52) };
    private readonly Label status = new() { Location = new Point(58, 370), Size = new Size(560, 24), ForeColor = Color.White };
    private readonly ProgressBar progressBar = new() { Location = new Point(24, 400), Size = new Size(600, 12) };
    private readonly WarningGlyph warning = new() { Location = new Point(24, 366), Size = new Size(28, 28), Visible = false };
    /// <summary>
    /// Both fields stay null when no video file exists, so only the plain BackColor is painted.
    /// backdrop is kept only so it can be disposed; backdropFrame reads the player's current frame.
    /// </summary>
    private IDisposable? backdrop;
    private Func<Image?>? backdropFrame;
    /// <summary>
    /// Null until OnLoad has read the news successfully.
    /// </summary>
    private LatestNews? news;

    public LauncherForm(LauncherSettings settings)
    {
        this.settings = settings;
        // Every later call uses this one profile for the form's whole life: the install folder,
        // the manifest address and the client executable.
        channel = settings.GetChannel(null);
        paths = new LauncherPaths(channel);
        updates = new UpdateService(paths, settings.AllowInsecureLocalhost);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 510);
        BackColor = Color.FromArgb(10, 22, 32);
        DoubleBuffered = true;

        var minimize = new LauncherCaptionButton { Text = "–", Location = new Point(820, 0), Size = new Size(40, 32) };
        var close = new LauncherCaptionButton { Text = "✕", IsCloseButton = true, Location = new Point(860, 0), Size = new Size(40, 32) };
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        close.Click += (_, _) => Close();
        newsCard.Click += (_, _) => Open(news!.Url);

        var links = new[]
        {
            new LauncherLinkButton { Text = "Coins", LinkIcon = LauncherLinkIcon.Coins, LightSweep = true, Location = new Point(660, 250), Size = new Size(216, 44) },
            new LauncherLinkButton { Text = "Discord", LinkIcon = LauncherLinkIcon.Discord, Location = new Point(660, 304), Size = new Size(216, 44) },
            new LauncherLinkButton { Text = "Notícias", LinkIcon = LauncherLinkIcon.News, Location = new Point(660, 358), Size = new Size(216, 44) },
        };
        links[0].Click += (_, _) => Open(CoinsUrl);
        links[1].Click += (_, _) => Open(DiscordUrl);
        links[2].Click += (_, _) => Open(NewsUrl);

        var play = new LauncherOptionButton { Text = "Jogar", IsPrimary = true, Location = new Point(0, 0), Size = new Size(220, 52) };
        var repair = new LauncherOptionButton { Text = "Reparar", OptionIcon = LauncherOptionIcon.Repair, Location = new Point(236, 0), Size = new Size(170, 52) };
        var folder = new LauncherOptionButton { Text = "Abrir pasta", OptionIcon = LauncherOptionIcon.Folder, Location = new Point(422, 0), Size = new Size(178, 52) };
        // Run takes a job of (progress, token). The folder job ignores both, and creates the
        // folder first so there is something to open before any install.
        play.Click += (_, _) => Run(PlayAsync);
        repair.Click += (_, _) => Run(RepairAsync);
        folder.Click += (_, _) => Run((_, _) =>
        {
            Directory.CreateDirectory(paths.InstallRoot);
            Process.Start(paths.InstallRoot);
            return Task.CompletedTask;
        });
        // Run disables and re-enables every control in this panel, so anything added here is
        // locked during a job too.
        commands.Controls.AddRange([play, repair, folder]);
        Controls.AddRange([title, minimize, close, newsCard, status, warning, progressBar, commands]);
        Controls.AddRange(links);

        // The video is looked for beside the launcher executable, not inside the install folder.
        var video = Path.Combine(AppContext.BaseDirectory, "backdrop.mp4");
        if (File.Exists(video))
        {
            StartBackdrop(video);
        }
    }

    /// <summary>
    /// The installed version is shown before the news read, so the title is set even when the news
    /// fails.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        await ShowInstalledVersionAsync();
        try
        {
            // ReadAsync turns HTTP and JSON failures into UpdateException, and closing the form
            // cancels the read. Both are swallowed, so the launcher works without news and the
            // card is not made visible.
            news = await Endpoints.ReadAsync<LatestNews>(new Uri(settings.LatestNewsUrl), "a última notícia", closing.Token);
            newsCard.NewsTitle = news.Title;
            newsCard.NewsDate = news.Date;
            newsCard.Summary = news.Summary;
            newsCard.Visible = true;
        }
        catch (Exception exception) when (exception is UpdateException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The base call paints BackColor first, and the current video frame is drawn over it from the
    /// top-left corner. StartBackdrop hands Invalidate to the player, and each repaint fetches the
    /// latest frame here.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        if (backdropFrame?.Invoke() is { } frame)
        {
            e.Graphics.DrawImage(frame, 0, 0);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The token is cancelled before the player is disposed, so a job that is still running
        // sees IsCancellationRequested and skips its UI updates.
        closing.Cancel();
        backdrop?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// ClientSize is already 900 by 510 here, because the constructor sets it before calling this.
    /// Open runs last, after both fields are set, so a repaint finds the frame delegate in place.
    /// </summary>
    private void StartBackdrop(string video)
    {
        // VideoBackdrop needs WPF, so it is touched only here, when the video exists.
        var player = new VideoBackdrop(ClientSize, Invalidate);
        backdrop = player;
        backdropFrame = () => player.Frame;
        player.Open(new Uri(video));
    }

    /// <summary>
    /// A missing install root gets a fresh-install plan. An existing one gets a plan built against
    /// what is installed, and building it can report progress. After the apply, the startup map is
    /// refreshed and copied into the client's map cache, and the client is started.
    /// </summary>
    private async Task PlayAsync(IProgress<UpdateProgress> progress, CancellationToken cancellation)
    {
        var manifest = await ReadManifestAsync(cancellation);
        var plan = Directory.Exists(paths.InstallRoot)
            ? await updates.BuildPlanAsync(manifest, progress, cancellation)
            : updates.CreateFreshInstallPlan(manifest);
        await ApplyAsync(plan, progress, cancellation);
        updates.RemoveStaleClientUpdateMarker();
        // Resets the progress bar to 0 before the map refresh, which reports nothing of its own
        // here.
        progress.Report(new UpdateProgress("Atualizando o minimapa...", 0, LauncherPhase.Downloading, 0, 0, 0, 0));
        // The result is ignored. Per the tests it is true after a download and false when the kept
        // copy was still current. An UpdateException from a bad map configuration aborts Play
        // before the client starts.
        await StartupMap.RefreshAsync(paths, settings, channel.Id, null, cancellation);
        var cacheDirectory = StartupMap.PrepareCacheDirectory(paths, out var canImportMap);
        // The client still starts when no map was ever downloaded. The sidecar minimap.otmm.json
        // is copied under another name only when the cache folder can import it.
        var map = paths.ResolveManagedPath("data/cache/minimap.otmm");
        if (File.Exists(map))
        {
            File.Copy(map, Path.Combine(cacheDirectory, "minimap.otmm"), overwrite: true);
            if (canImportMap)
            {
                File.Copy(map + ".json", Path.Combine(cacheDirectory, "launcher-minimap.json"), overwrite: true);
            }
        }

        var executable = paths.ResolveManagedPath(channel.ClientExecutable);
        // The working directory is the executable's own folder, so the client finds files relative
        // to itself. Dispose only releases the process handle; the launcher does not wait for the
        // client.
        Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false })?.Dispose();
        progress.Report(new UpdateProgress("Cliente iniciado.", 100, LauncherPhase.Installing, 0, 0, 0, 0));
    }

    /// <summary>
    /// The manifest is read before the reset, so a failed read leaves the installation untouched.
    /// The fresh plan then downloads everything rather than comparing against what is installed.
    /// </summary>
    private async Task RepairAsync(IProgress<UpdateProgress> progress, CancellationToken cancellation)
    {
        var manifest = await ReadManifestAsync(cancellation);
        updates.ResetInstallationForRepair(channel.ClientExecutable);
        await ApplyAsync(updates.CreateFreshInstallPlan(manifest), progress, cancellation);
    }

    private Task<UpdateManifest> ReadManifestAsync(CancellationToken cancellation) =>
        Endpoints.ReadAsync<UpdateManifest>(new Uri(channel.ManifestUrl), "o manifesto do cliente", cancellation);

    private async Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken cancellation)
    {
        // A plan with nothing to download or delete skips UpdateService.ApplyAsync entirely.
        if (plan.Downloads.Count > 0 || plan.Deletions.Count > 0)
        {
            await updates.ApplyAsync(plan, progress, cancellation);
        }
    }

    /// <summary>
    /// The method is async void, so every exception from the job is caught here. Progress&lt;T&gt;
    /// is created on the UI thread and posts its reports back to it, which lets the callback set
    /// controls directly. ProgressBar throws when Value falls outside its default range of 0 to
    /// 100, so Percent must stay within it.
    /// </summary>
    private async void Run(Func<IProgress<UpdateProgress>, CancellationToken, Task> job)
    {
        foreach (Control button in commands.Controls)
        {
            button.Enabled = false;
        }

        warning.Visible = false;
        try
        {
            await job(new Progress<UpdateProgress>(report => (status.Text, progressBar.Value) = (report.Message, report.Percent)), closing.Token);
        }
        catch (Exception exception)
        {
            status.Text = exception.Message;
            warning.Visible = true;
        }

        // Once the form has closed, its controls are disposed, so neither the buttons nor the
        // title are touched.
        if (closing.IsCancellationRequested)
        {
            return;
        }

        foreach (Control button in commands.Controls)
        {
            button.Enabled = true;
        }

        await ShowInstalledVersionAsync();
    }

    private async Task ShowInstalledVersionAsync()
    {
        var state = await updates.GetInstalledStateAsync(closing.Token);
        // A null state means nothing is installed. The window caption and the title label get the
        // same text, for example the display name followed by "· versão 2.0.0".
        title.Text = Text = channel.DisplayName + " · " + (state is null ? "nenhuma versão instalada" : "versão " + state.Version);
    }

    private void Open(string target)
    {
        try
        {
            // Opens a link address through Process.Start. A failure is shown on the status line
            // with the warning glyph, as Run does.
            Process.Start(target)?.Dispose();
        }
        catch (Exception exception)
        {
            status.Text = exception.Message;
            warning.Visible = true;
        }
    }
}

/// <summary>
/// Read from the news endpoint as JSON. Endpoints matches property names case-insensitively, so
/// lowercase keys fill these members.
/// </summary>
internal sealed record LatestNews(string Title, string Date, string Summary, string Url);
