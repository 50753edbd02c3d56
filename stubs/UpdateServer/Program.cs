// Stand-in for volli's update server, which can't be had here. It serves, on 127.0.0.1 only, the
// manifest that AutoUpdater reads ({version, url, sha256, size, notes}) at /api/version, computed
// once at start from the file and version it is given, and that file at /download/<name>.
// Usage: dotnet run --project stubs/UpdateServer -- <file> <version> [port]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UpdateServer;

/// <summary>
/// Hashes and measures the file once in the constructor, starts listening and leaves a background
/// loop that answers requests one at a time until Dispose closes the listener, which ends the loop.
/// The manifest bytes stay fixed from then on, while a download reads the file from disk again on
/// each request.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _file;
    private readonly byte[] _manifest;

    public string ManifestUrl { get; }

    public UpdateServer(string file, string version, int port, string notes = "")
    {
        _file = Path.GetFullPath(file);
        string prefix = $"http://127.0.0.1:{port}/";
        ManifestUrl = prefix + "api/version";
        using (var stream = File.OpenRead(_file))
        {
            _manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["version"] = version,
                ["url"] = prefix + "download/" + Uri.EscapeDataString(Path.GetFileName(_file)),
                ["sha256"] = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                ["size"] = stream.Length,
                ["notes"] = notes,
            });
        }
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            using var response = context.Response;
            string path = context.Request.Url?.AbsolutePath ?? "";
            try
            {
                byte[] body;
                if (path == "/api/version")
                {
                    response.ContentType = "application/json";
                    body = _manifest;
                }
                else if (path == "/download/" + Uri.EscapeDataString(Path.GetFileName(_file)))
                {
                    response.ContentType = "application/octet-stream";
                    body = await File.ReadAllBytesAsync(_file);
                }
                else
                {
                    response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("not found");
                }
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            catch (IOException)
            {
                // The client went away mid-answer.
            }
        }
    }

    public void Dispose() => _listener.Close();

    private static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: UpdateServer <file> <version> [port]");
            Environment.Exit(2);
        }
        int port = args.Length > 2 ? int.Parse(args[2]) : 8765;
        using var server = new UpdateServer(args[0], args[1], port, $"volli {args[1]}");
        Console.WriteLine($"Serving {args[0]} as version {args[1]}: VOLLI_UPDATE_URL={server.ManifestUrl}");
        Thread.Sleep(Timeout.Infinite);
    }
}
