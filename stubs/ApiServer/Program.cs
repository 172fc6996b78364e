// Stand-in for the maker's web APIs (avatar, stats, on/off, events, XP): records each request and answers 200 {};
// with --token T, 401 where the Authorization is not "Bearer T".
// Usage: dotnet run --project stubs/ApiServer -- --port 5080 [--token T] [--bodies DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

var opt = args.Select((a, i) => (a, i)).Where(p => p.a.StartsWith("--")).ToDictionary(p => p.a[2..], p => p.i + 1 < args.Length ? args[p.i + 1] : "");
string port = opt.GetValueOrDefault("port", "5080");
string token = opt.GetValueOrDefault("token");
string bodies = Path.GetFullPath(opt.GetValueOrDefault("bodies", "api-bodies"));
Directory.CreateDirectory(bodies);
int count = 0;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"ApiServer listening on http://127.0.0.1:{port}/ (bodies in {bodies})");

while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

void Handle(HttpListenerContext ctx)
{
    var req = ctx.Request;
    string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
    string auth = req.Headers["Authorization"] ?? "-";
    int status = token != null && auth != "Bearer " + token ? 401 : 200;
    int n = Interlocked.Increment(ref count);
    File.WriteAllText(Path.Combine(bodies, $"{n:D4}{req.Url.AbsolutePath.Replace('/', '_')}.json"), body);
    Console.WriteLine($"{req.HttpMethod} {req.Url.AbsolutePath} auth={auth} steam={req.Headers["X-Steam-ID"] ?? "-"} bytes={body.Length} status={status} {Fields(body)}");
    ctx.Response.StatusCode = status;
    var reply = Encoding.UTF8.GetBytes(status == 200 ? "{}" : "{\"error\":\"unauthorized\"}");
    ctx.Response.ContentType = "application/json";
    ctx.Response.OutputStream.Write(reply);
    ctx.Response.Close();
}

// The body's top-level fields, image data left out.
static string Fields(string body)
{
    try
    {
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return body;
        return string.Join(" ", doc.RootElement.EnumerateObject().Where(p => !p.Name.Contains("Base64"))
            .Select(p => $"{p.Name}={(p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText())}"));
    }
    catch (JsonException) { return body.Length > 200 ? body[..200] : body; }
}
