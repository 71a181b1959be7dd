// A small stand-in for the vendor's licence and crash-report servers and the site's version file, for trying the
// program and for the tests.
//   dotnet run --project stubs/VendorServer -- 5080 [reports folder]
// serves http://127.0.0.1:5080/ :
//   /licence/...  (activate, check)  always refuses, with a message: no key unlocks anything here;
//   /crash/       takes a report as CrashReporter posts it, keeps it as report-<n>.json, answers {"id": n};
//   /version.json answers the version.json kept in the reports folder, as the site serves its file, and 404
//                 while there is none. Whoever tries the program writes it, e.g. {"version": "1.1"}.
using System.Net;
using System.Text.Json;

namespace Stubs;

public static class VendorServer
{
    /// <summary>What the licence endpoint says to every key.</summary>
    public const string Refusal = "This test server accepts no product key, so Icon Alive stays in its free version.";

    public static void Main(string[] args)
    {
        var port = int.Parse(args[0]);
        var folder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "reports");
        Start(port, folder);
        Console.WriteLine($"Vendor stand-in on http://127.0.0.1:{port}/ : licence/ refuses every key, " +
                          $"crash/ keeps reports in {folder}, " +
                          "version.json serves the one kept there. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Serves on the loopback port until the listener is stopped.</summary>
    public static HttpListener Start(int port, string folder)
    {
        Directory.CreateDirectory(folder);
        var last = Directory.GetFiles(folder, "report-*.json").Length;
        var versionFile = Path.Combine(folder, "version.json");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }

                var path = context.Request.Url!.AbsolutePath;
                if (path.StartsWith("/licence/"))
                {
                    Reply(context, 403, new { ok = false, message = Refusal });
                }
                else if (path == "/version.json" && File.Exists(versionFile))
                {
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(File.ReadAllBytes(versionFile));
                    context.Response.Close();
                }
                else if (path == "/crash/" && context.Request.HttpMethod == "POST")
                {
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    if (IsReport(body))
                    {
                        File.WriteAllText(Path.Combine(folder, $"report-{++last}.json"), body);
                        Reply(context, 200, new { id = last });
                    }
                    else
                    {
                        Reply(context, 400, new { message = "Not a crash report." });
                    }
                }
                else
                {
                    Reply(context, 404, new { message = "Nothing here." });
                }
            }
        });
        return listener;
    }

    // A report names its kind, as BravoTra.Diagnostics.CrashReport does.
    private static bool IsReport(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("kind", out var kind)
                && kind.ValueKind == JsonValueKind.String
                && kind.GetString() is "crash" or "error" or "report";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void Reply(HttpListenerContext context, int status, object body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
        context.Response.Close();
    }
}
