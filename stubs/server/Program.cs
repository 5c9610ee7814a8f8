/*
 * Stand-in for the two hosts that can't be had here, served by one program over HTTPS:
 * - the update server (Patcher.origin): everything is computed from the files of the folder named
 *   by --release; --fail N answers 503 to the first N manifest requests;
 * - the cloud gateway (HeroLink.host): /api/verify and the WebSocket paths accept the keys named
 *   by --keys (comma-separated). The game servers behind it are a plain stand-in: a greeting on
 *   31000 and 31001, then every message echoed; --games lists the ports that are up.
 * The localhost certificate is made once and written to localhost.pem and localhost.key in the
 * working folder; `cert-sync --user localhost.pem` makes Mono trust it (run it twice when the first
 * run only removes an older localhost certificate).
 * Start: dotnet run --project stubs/server -- --urls https://localhost:5443 --release DIR --keys KEY
 */
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

class Stubs
{
    static string release;

    static string hex(byte[] b) { return Convert.ToHexString(b).ToLowerInvariant(); }
    static string hash(string path) { using (var s = File.OpenRead(path)) return hex(SHA256.HashData(s)); }

    /// <summary>
    /// The release files that Patcher.target accepts, as manifest paths.
    /// </summary>
    static IEnumerable<string> files()
    {
        foreach (string f in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
        {
            string name = Path.GetRelativePath(release, f).Replace('\\', '/');
            if (Regex.IsMatch(name, @"\A(Data1?\.jmp|LauncherCfg/(PatchUI(New)?/[a-zA-Z0-9_-]{1,90}\.(png|jpg|bmp)|PatchMusic/launcher\.mp3))\z")) yield return name;
        }
    }

    /// <summary>
    /// The gzip block index of a DATA1.0 file, or null for any other file: the bytes before the
    /// first block as header, then a length and SHA-256 for each span between block boundaries.
    /// </summary>
    static byte[] blocks(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        if (data.Length < 54 || Encoding.ASCII.GetString(data, 0, 7) != "DATA1.0") return null;
        int n = BitConverter.ToInt32(data, 50);
        if (n <= 0 || 54 + 304L * n > data.Length) return null;
        var cuts = new SortedSet<long> { data.Length };
        for (int i = 0; i < n; i++)
        {
            long pos = BitConverter.ToUInt32(data, 54 + 304 * i + 260), len = BitConverter.ToUInt32(data, 54 + 304 * i + 264);
            if (pos < 54 + 304L * n || pos + len > data.Length) return null;
            cuts.Add(pos); cuts.Add(pos + len);
        }
        var spans = cuts.ToList();
        var output = new MemoryStream();
        using (var w = new BinaryWriter(new GZipStream(output, CompressionLevel.Optimal)))
        {
            w.Write(0x31444D4A); w.Write((int)spans[0]); w.Write(spans.Count - 1); w.Write(data, 0, (int)spans[0]);
            for (int i = 0; i + 1 < spans.Count; i++)
            {
                int len = (int)(spans[i + 1] - spans[i]);
                w.Write(len); w.Write(SHA256.HashData(data.AsSpan((int)spans[i], len)));
            }
        }
        return output.ToArray();
    }

    static object manifest()
    {
        var list = new List<object>();
        foreach (string name in files())
        {
            string path = Path.Combine(release, name);
            byte[] index = blocks(path);
            list.Add(new { path = name, sha = hash(path), size = new FileInfo(path).Length, blocks = index == null ? null : new { sha = hex(SHA256.HashData(index)), bytes = index.Length } });
        }
        return new { id = hex(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(",", list)))).Substring(0, 12), files = list };
    }

    static X509Certificate2 certificate()
    {
        if (!File.Exists("localhost.pem"))
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                File.WriteAllText("localhost.key", rsa.ExportPkcs8PrivateKeyPem());
                File.WriteAllText("localhost.pem", request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5)).ExportCertificatePem());
            }
        }
        return X509Certificate2.CreateFromPemFile("localhost.pem", "localhost.key");
    }

    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cert = certificate();
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
        var app = builder.Build();
        release = Path.GetFullPath(app.Configuration["release"] ?? ".");
        int fail = int.Parse(app.Configuration["fail"] ?? "0");
        var keys = (app.Configuration["keys"] ?? "").Split(',').Select(k => "Bearer " + k).ToHashSet();
        var games = (app.Configuration["games"] ?? "31000,31001,51048").Split(',').Select(int.Parse).ToHashSet();
        app.UseWebSockets();
        app.Use(async (c, next) => { Console.WriteLine("request " + c.Request.Path + " " + c.Request.Headers.Range); await next(); });

        app.MapGet("/patches/current", () => fail-- > 0 ? Results.StatusCode(503) : Results.Json(manifest()));
        app.MapGet("/patches/{name}", (string name) =>
        {
            string sha = name.EndsWith(".blocks") ? name.Substring(0, name.Length - 7) : name;
            foreach (string f in files())
            {
                string path = Path.Combine(release, f);
                if (hash(path) != sha) continue;
                if (sha == name) return Results.File(path, "application/octet-stream", enableRangeProcessing: true);
                byte[] index = blocks(path);
                if (index != null) return Results.Bytes(index);
            }
            return Results.NotFound();
        });
        app.MapGet("/legacy-update/{**rest}", (string rest) =>
        {
            string path = Path.Combine(release, "legacy-update", rest);
            return File.Exists(path) ? Results.File(path) : Results.NotFound();
        });

        app.MapPost("/api/verify", (HttpRequest r) => keys.Contains(r.Headers.Authorization.ToString()) ? Results.Text("OK") : Results.StatusCode(401));
        app.Map("/gateway/{port:int}", async (HttpContext c, int port) =>
        {
            if (!c.WebSockets.IsWebSocketRequest || !keys.Contains(c.Request.Headers.Authorization.ToString())) { c.Response.StatusCode = 401; return; }
            if (!games.Contains(port)) { c.Response.StatusCode = 503; return; }
            using (var ws = await c.WebSockets.AcceptWebSocketAsync())
            {
                var buffer = new byte[65536];
                try
                {
                    if (port != 51048) await ws.SendAsync(Encoding.UTF8.GetBytes("game server " + port), WebSocketMessageType.Binary, true, default);
                    for (var r = await ws.ReceiveAsync(buffer, default); r.MessageType != WebSocketMessageType.Close; r = await ws.ReceiveAsync(buffer, default))
                        await ws.SendAsync(buffer.AsMemory(0, r.Count), r.MessageType, r.EndOfMessage, default);
                }
                catch (WebSocketException) { }
            }
        });
        app.Run();
    }
}
