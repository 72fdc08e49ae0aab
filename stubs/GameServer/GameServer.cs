// Stand-in for the game server, which can't be had here. It serves on 127.0.0.1 what the
// launcher reads from a site folder: the manifest, content and full package of site/client,
// site/news.json, site/launcher-config.json, and a startup map it generates.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelnoBex.Stubs;

public sealed class GameServer : IDisposable
{
    private const string Api = "/client_api/";
    private readonly HttpListener listener = new();
    private readonly string site;
    private readonly Dictionary<string, string> contentByHash = new(StringComparer.OrdinalIgnoreCase);
    private readonly byte[] manifest;
    private readonly byte[] package;
    private readonly byte[] map = BuildMap();
    private readonly string mapTag;
    private readonly string started = DateTime.UtcNow.ToString("R");

    public GameServer(string site, int port)
    {
        this.site = site;
        var baseUrl = $"http://127.0.0.1:{port}{Api}";
        var client = Path.GetFullPath(Path.Combine(site, "client"));
        var files = new List<object>();
        using (var zip = new MemoryStream())
        {
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in Directory.GetFiles(client, "*", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal))
                {
                    var relative = file.Substring(client.Length + 1).Replace('\\', '/');
                    var sha256 = Hex(File.ReadAllBytes(file));
                    contentByHash[sha256] = file;
                    files.Add(new { path = relative, size = new FileInfo(file).Length, sha256, installMode = relative.StartsWith("conf/") ? "ifMissing" : "replace" });
                    archive.CreateEntryFromFile(file, relative);
                }
            }

            package = zip.ToArray();
        }

        using var version = JsonDocument.Parse(File.ReadAllText(Path.Combine(client, "version", "version.json")));
        manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = version.RootElement.GetProperty("version").GetString(),
            entryPoint = "LTC.exe",
            contentBaseUrl = baseUrl + "content/",
            package = new { url = baseUrl + "package.zip", size = package.Length, sha256 = Hex(package) },
            files,
        });
        mapTag = "\"" + Hex(map) + "\"";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        using var server = new GameServer(args[0], int.Parse(args[1]));
        Console.WriteLine($"Servidor de teste em http://127.0.0.1:{args[1]}{Api}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => listener.Close();

    private void Serve()
    {
        while (listener.IsListening)
        {
            try
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath;
        var body = path switch
        {
            Api + "manifest.php" or Api + "ltc-manifest.php" => manifest,
            Api + "package.zip" => package,
            Api + "news.php" => File.ReadAllBytes(Path.Combine(site, "news.json")),
            Api + "launcher-config.php" => File.ReadAllBytes(Path.Combine(site, "launcher-config.json")),
            Api + "maps/minimap.otmm" => map,
            _ when path.StartsWith(Api + "content/") && contentByHash.TryGetValue(path.Substring(Api.Length + 8), out var file) => File.ReadAllBytes(file),
            _ => null,
        };
        if (body == map)
        {
            response.AddHeader("ETag", mapTag);
            response.AddHeader("Last-Modified", started);
            if (request.Headers["If-None-Match"] == mapTag)
            {
                body = [];
                response.StatusCode = 304;
            }
        }

        response.StatusCode = body is null ? 404 : response.StatusCode;
        body ??= [];
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }

    private static string Hex(byte[] bytes)
    {
        using var sha256 = SHA256.Create();
        return string.Concat(sha256.ComputeHash(bytes).Select(value => value.ToString("x2")));
    }

    /// <summary>
    /// "OTMM", the offset of the first sector, format version 1 and 4 reserved bytes; then sectors
    /// of x, y, floor and a counted run of tiles; then a terminator of x and y 0xFFFF.
    /// </summary>
    private static byte[] BuildMap()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("OTMM"));
        writer.Write((ushort)12);
        writer.Write((ushort)1);
        writer.Write(0);
        for (var floor = 0; floor < 8; floor++)
        {
            writer.Write((ushort)(32000 + floor * 8));
            writer.Write((ushort)32000);
            writer.Write((byte)floor);
            writer.Write((ushort)256);
            writer.Write(Enumerable.Range(0, 256).Select(tile => (byte)(tile ^ floor)).ToArray());
        }

        writer.Write(ushort.MaxValue);
        writer.Write(ushort.MaxValue);
        writer.Write((byte)0);
        writer.Flush();
        return stream.ToArray();
    }
}
