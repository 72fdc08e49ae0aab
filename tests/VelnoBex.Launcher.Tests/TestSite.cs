/*
 * Builds a throwaway site for launcher tests: a temporary folder holding client files, a version
 * file, news and launcher configuration, served by GameServer on a loopback port whose client API
 * address is exposed as Api. Disposing stops the server before deleting the folder. Static helpers
 * write UTF-8 files, run code on one shared WinForms thread and invoke protected Control handlers
 * by reflection.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using VelnoBex.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelnoBex.Launcher.Tests;

/// <summary>A temporary site folder served by the stand-in game server on a free loopback port.</summary>
internal sealed class TestSite : IDisposable
{
    private readonly GameServer server;

    public TestSite(IDictionary<string, string> clientFiles, string otmmUrl = "minimapUrl = \"maps/minimap.otmm\"", bool withClient = false)
    {
        Root = NewFolder();
        if (withClient)
        {
            Directory.CreateDirectory(Path.Combine(Root, "client"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "LTC.exe"), Path.Combine(Root, "client", "LTC.exe"));
        }

        // Every site gets version 2.0.0 here; a clientFiles entry keyed version/version.json is
        // written afterwards and replaces it.
        Write(Path.Combine(Root, "client", "version", "version.json"), "{ \"version\": \"2.0.0\" }");
        foreach (var file in clientFiles)
        {
            Write(Path.Combine(Root, "client", file.Key), file.Value);
        }

        Write(Path.Combine(Root, "news.json"), "{ \"title\": \"Título\", \"date\": \"14/12/2026\", \"summary\": \"Resumo\", \"url\": \"https://game-server.example/news/1\" }");
        // Quotes in otmmUrl are escaped, so the default is stored as minimapUrl =
        // \"maps/minimap.otmm\" inside the JSON string.
        Write(Path.Combine(Root, "launcher-config.json"), "{ \"otmmUrl\": \"" + otmmUrl.Replace("\"", "\\\"") + "\" }");
        // Binding port 0 makes the system pick a free port; the listener is stopped so GameServer
        // can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        server = new GameServer(Root, port);
        Api = $"http://127.0.0.1:{port}/client_api/";
    }

    public string Root { get; }
    public string Api { get; }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "velnobex-" + Guid.NewGuid().ToString("N"))).FullName;

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written without a byte order mark.
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    /// <summary>
    /// Runs on one window thread for the whole test run. Mono's WinForms posts every await back to
    /// the thread that made the first control, so every control is made here.
    /// </summary>
    public static T OnWindowThread<T>(Func<T> action) => (T)WindowThread.Value.Invoke(action);

    private static readonly Lazy<Control> WindowThread = new(() =>
    {
        var owner = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var control = new Control();
            // Creating the handle lets Invoke marshal calls onto this thread, and Application.Run
            // then keeps its message loop running.
            control.CreateControl();
            owner.SetResult(control);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the thread has made its control.
        return owner.Task.Result;
    });

    /// <summary>Calls a protected Control method, as the window's message loop would.</summary>
    public static void Raise(Control control, string method, EventArgs args) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [args.GetType()], null)!.Invoke(control, [args]);

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}
