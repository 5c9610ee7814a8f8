/*
 * Runs the built HeroLink.exe under Mono as a user does, from a temporary client folder, against
 * the stand-in update server and gateway of stubs/server, which each test starts on
 * https://localhost:5443 with a release folder it writes. Needs an X display (xvfb-run) and
 * xdotool for the button click.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests : IDisposable
{
    const string key = "H250-abcdefghijklmnopqrstuvwxyz0123456789_-ABCDE";
    static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string stub = Path.Combine(Path.GetTempPath(), "herolink-stub");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "herolink-" + Guid.NewGuid().ToString("N"));
    readonly StringBuilder log = new StringBuilder();
    /// <summary>
    /// Served under legacy-update. CheckSyncsFreshFolder expects it copied as is to three places
    /// and XOR-ed into a fourth.
    /// </summary>
    readonly byte[] list = Encoding.ASCII.GetBytes("[server]\nname=stand-in game server\naddress=localhost\n");
    Process server;

    string client { get { return Path.Combine(dir, "client"); } }
    string release { get { return Path.Combine(dir, "release"); } }
    /// <summary>
    /// Lies under dir because start sets XDG_DATA_HOME to dir.
    /// </summary>
    string link { get { return Path.Combine(dir, "250Heroes", "link.dat"); } }
    /// <summary>
    /// CheckRefusesBadReleaseAndChangesNothing passes a different origin here to make a release
    /// that must be refused.
    /// </summary>
    string cfg(string origin) { return "<NewUpdateCfg url=\"" + origin + "legacy-update\" />"; }

    public Tests()
    {
        Directory.CreateDirectory(client);
        foreach (string exe in new[] { "HeroLink.exe", "launcher.exe" }) File.Copy(Path.Combine(bin, exe), Path.Combine(client, exe));
        put("legacy-update/xclient_unpack/bin/launchercfg/newupdatecfg.xml", Encoding.UTF8.GetBytes(cfg("https://localhost:5443/")));
        put("legacy-update/xclient_unpack/bin/config/serverlist.ini", list);
    }

    public void Dispose()
    {
        stop();
        Directory.Delete(dir, true);
    }

    void put(string name, byte[] data)
    {
        string path = Path.Combine(release, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// A DATA1.0 archive: the tag, 64 table entries from offset 54, then 64 blocks of 16 KiB; the
    /// blocks named in changed get other contents.
    /// </summary>
    static byte[] archive(params int[] changed)
    {
        const int count = 64, block = 16384, head = 54 + 304 * count;
        var data = new byte[head + count * block];
        Encoding.ASCII.GetBytes("DATA1.0").CopyTo(data, 0);
        BitConverter.GetBytes(count).CopyTo(data, 50);
        for (int i = 0; i < count; i++)
        {
            BitConverter.GetBytes(head + i * block).CopyTo(data, 54 + 304 * i + 260);
            BitConverter.GetBytes(block).CopyTo(data, 54 + 304 * i + 264);
            var b = new byte[block];
            // Seeding by index makes archive() the same on every call. archive(3, 40) therefore
            // differs from archive() only in blocks 3 and 40.
            new Random(changed.Contains(i) ? 1000 + i : i).NextBytes(b);
            b.CopyTo(data, head + i * block);
        }
        return data;
    }

    static byte[] png(Color color)
    {
        using (var image = new Bitmap(8, 8)) using (var s = new MemoryStream())
        {
            using (var g = Graphics.FromImage(image)) g.Clear(color);
            image.Save(s, ImageFormat.Png);
            return s.ToArray();
        }
    }

    static int exit(Process p)
    {
        using (p)
        {
            // Stdout is drained before waiting, so a child that fills the redirected pipe cannot
            // stall.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static int run(string file, string args, string folder)
    {
        return exit(Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true }));
    }

    void stop()
    {
        if (server != null) { server.Kill(); server.WaitForExit(); }
    }

    void serve(string options)
    {
        stop();
        Directory.CreateDirectory(stub);
        string dll = Path.GetFullPath(Path.Combine(bin, "../../../../stubs/server/bin/Debug/net10.0/Stubs.dll"));
        // Per-test options go after --keys. The working folder is stub, so the certificate files
        // land there.
        server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls https://localhost:5443 --release \"" + release + "\" --keys " + key + " " + options) { WorkingDirectory = stub, UseShellExecute = false, RedirectStandardOutput = true });
        var ready = new ManualResetEventSlim();
        // Output arrives on another thread, hence the lock. e.Data is null once the stream ends.
        // The hosting line containing "Now listening" marks the server as ready.
        server.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); if (e.Data != null && e.Data.Contains("Now listening")) ready.Set(); };
        server.BeginOutputReadLine();
        Assert.True(ready.Wait(60000), "stand-in server did not start");
        // cert-sync drops an older localhost certificate from Mono's store on one run and adds
        // this one on the next.
        for (int i = 0; i < 2; i++) Assert.Equal(0, run("cert-sync", "--user localhost.pem", stub));
    }

    string[] requests()
    {
        Thread.Sleep(300);
        lock (log) return log.ToString().Split('\n').Where(l => l.StartsWith("request ")).ToArray();
    }

    Process start(string args)
    {
        // Stdout is redirected so that exit can drain it and WindowSyncsConnectsSavedKeyAndRelays
        // can read the launcher's line.
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(client, "HeroLink.exe") + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["HEROLINK_ORIGIN"] = "https://localhost:5443/";
        info.EnvironmentVariables["HEROLINK_HOST"] = "localhost:5443";
        info.EnvironmentVariables["XDG_DATA_HOME"] = dir;
        return Process.Start(info);
    }

    int herolink(string args)
    {
        return exit(start(args));
    }

    /// <summary>
    /// The key is written with a trailing newline to a file, and the --import exit code is
    /// returned. The tests expect 4 for a badly formed key, 2 for a rejected one, 3 when a game
    /// port is down, and 0 when the key is saved.
    /// </summary>
    int import(string key)
    {
        File.WriteAllText(Path.Combine(dir, "key.txt"), key + "\n");
        return herolink("--import \"" + Path.Combine(dir, "key.txt") + "\"");
    }

    /// <summary>
    /// Waits until the window's loopback listener for the port accepts, that is until it is
    /// connected.
    /// </summary>
    static TcpClient connect(int port)
    {
        // Retries every 500 ms and rethrows after 120 retries, so the wait is about 60 s.
        for (int i = 0; ; i++)
            try { return new TcpClient("127.0.0.1", port); }
            catch (SocketException) { if (i == 120) throw; Thread.Sleep(500); }
    }

    [Fact]
    public void ImportRefusesBadlyFormedKey()
    {
        Assert.Equal(4, import("H250-too-short"));
        Assert.False(File.Exists(link));
    }

    [Fact]
    public void ImportSavesOnlyKeysTheGatewayAccepts()
    {
        serve("");
        // The key is well formed but not in --keys, so /api/verify answers 401.
        Assert.Equal(2, import("H250-" + new string('z', 43)));
        Assert.False(File.Exists(link));
        Assert.Equal(0, import(key));
        Assert.True(File.Exists(link));
        File.Delete(link);
        // Port 51048 is left out, so the gateway answers 503 for it and import gives 3.
        serve("--games 31000,31001");
        Assert.Equal(3, import(key));
        Assert.False(File.Exists(link));
    }

    [Fact]
    public void CheckSyncsFreshFolder()
    {
        byte[] data = archive(), image = png(Color.Navy), xml = Encoding.UTF8.GetBytes(cfg("https://localhost:5443/"));
        put("Data.jmp", data);
        put("LauncherCfg/PatchUINew/local250-background-slogan.png", image);
        serve("");
        Assert.Equal(0, herolink("--check"));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(client, "Data.jmp")));
        Assert.Equal(image, File.ReadAllBytes(Path.Combine(client, "LauncherCfg", "PatchUINew", "local250-background-slogan.png")));
        foreach (string name in new[] { "LauncherCfg/NewUpdateCfg.xml", "LauncherCfg/PatchTemp/NewUpdateCfg.xml", "Config/NewUpdateCfg.xml" })
            Assert.Equal(xml, File.ReadAllBytes(Path.Combine(client, name)));
        foreach (string name in new[] { "LauncherCfg/PatchTemp/serverlist.ini", "LauncherCfg/PatchTemp/qx/serverlist.ini", "qx/Config/ServerList.ini" })
            Assert.Equal(list, File.ReadAllBytes(Path.Combine(client, name)));
        // The Config copy of the server list is expected with each byte XOR 19, for example '['
        // (0x5B) becomes 0x48.
        Assert.Equal(list.Select(x => (byte)(x ^ 19)), File.ReadAllBytes(Path.Combine(client, "Config", "ServerList.ini")));
        Assert.Contains("local250-background-slogan.png", File.ReadAllText(Path.Combine(client, ".hero-update", "installed.json")));
    }

    [Fact]
    public void CheckRetriesBusyServer()
    {
        // Only the first manifest request gets 503, so a retry makes exactly two /patches/current
        // requests.
        serve("--fail 1");
        Assert.Equal(0, herolink("--check"));
        Assert.Equal(2, requests().Count(l => l.StartsWith("request /patches/current")));
    }

    [Fact]
    public void LaterReleasesUpdateBlocksAndRevertDroppedFiles()
    {
        string data = Path.Combine(client, "Data.jmp"), image = Path.Combine(client, "LauncherCfg", "PatchUI", "logo.png"), kept = Path.Combine(client, "LauncherCfg", "PatchUI", "kept.png");
        // The client starts with archive(), while the release holds archive(3, 40).
        File.WriteAllBytes(data, archive());
        // kept already matches the first release, so it is never backed up.
        byte[] green = png(Color.Green);
        Directory.CreateDirectory(Path.GetDirectoryName(kept));
        File.WriteAllBytes(kept, green);
        put("LauncherCfg/PatchUI/kept.png", green);
        byte[] next = archive(3, 40);
        put("Data.jmp", next);
        put("LauncherCfg/PatchUI/logo.png", png(Color.Gold));
        serve("");
        Assert.Equal(0, herolink("--check"));
        Assert.Equal(next, File.ReadAllBytes(data));
        string sha;
        using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(next)).Replace("-", "").ToLowerInvariant();
        var fetched = requests().Where(l => l.StartsWith("request /patches/" + sha)).ToArray();
        Assert.Contains(fetched, l => l.StartsWith("request /patches/" + sha + ".blocks"));
        // Every whole-file request must carry a Range header, so only spans are fetched, never the
        // full archive.
        Assert.All(fetched.Where(l => !l.Contains(".blocks")), l => Assert.Contains("bytes=", l));
        Assert.True(File.Exists(image));

        // The second release drops all three files. Data.jmp must return to its pre-update bytes,
        // logo.png had no earlier version and must vanish, and kept.png stays as it was.
        File.Delete(Path.Combine(release, "Data.jmp"));
        File.Delete(Path.Combine(release, "LauncherCfg", "PatchUI", "logo.png"));
        File.Delete(Path.Combine(release, "LauncherCfg", "PatchUI", "kept.png"));
        Assert.Equal(0, herolink("--check"));
        Assert.Equal(archive(), File.ReadAllBytes(data));
        Assert.False(File.Exists(image));
        Assert.Equal(green, File.ReadAllBytes(kept));
    }

    [Fact]
    public void CheckRefusesBadReleaseAndChangesNothing()
    {
        string data = Path.Combine(client, "Data.jmp");
        File.WriteAllBytes(data, archive());
        put("Data.jmp", archive(3));
        // a.png and A.png differ only by case, which the first (unchanged) round must refuse.
        put("LauncherCfg/PatchUI/a.png", png(Color.Red));
        put("LauncherCfg/PatchUI/A.png", png(Color.Blue));
        serve("");
        foreach (var refused in new Action[] {
            delegate {},
            delegate
            {
                // The second round removes the case clash but points the legacy config at another
                // origin, which must also be refused.
                File.Delete(Path.Combine(release, "LauncherCfg", "PatchUI", "A.png"));
                put("legacy-update/xclient_unpack/bin/launchercfg/newupdatecfg.xml", Encoding.UTF8.GetBytes(cfg("https://elsewhere.example/")));
            } })
        {
            refused();
            // Each refusal exits with 9 and leaves the client untouched: Data.jmp unchanged, no
            // installed.json and no Config folder.
            Assert.Equal(9, herolink("--check"));
            Assert.Equal(archive(), File.ReadAllBytes(data));
            Assert.False(File.Exists(Path.Combine(client, ".hero-update", "installed.json")));
            Assert.False(Directory.Exists(Path.Combine(client, "Config")));
        }
    }

    [Fact]
    public void WindowSyncsConnectsSavedKeyAndRelays()
    {
        put("LauncherCfg/PatchUINew/local250-background-slogan.png", png(Color.Navy));
        put("LauncherCfg/PatchUINew/progressbarline.png", png(Color.Gold));
        serve("");
        Assert.Equal(0, herolink("--check"));
        Assert.Equal(0, import(key));
        using (var p = start(""))
        {
            var output = p.StandardOutput.ReadLineAsync();
            try
            {
                using (var tcp = connect(31000))
                {
                    var stream = tcp.GetStream();
                    stream.ReadTimeout = 20000;
                    var buffer = new byte[64];
                    Assert.Equal("game server 31000", Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                    // 250 is above 127, so this also checks that a non-ASCII byte passes through
                    // unchanged.
                    stream.Write(new byte[] { 1, 2, 3, 250 }, 0, 4);
                    Assert.Equal(new byte[] { 1, 2, 3, 250 }, buffer.Take(stream.Read(buffer, 0, buffer.Length)));
                }
                Assert.True(output.Wait(20000));
                Assert.StartsWith("launcher stand-in started in " + client, output.Result);
                // A nonzero exit means xdotool found no visible window titled from 250 once the
                // launcher started.
                Assert.NotEqual(0, run("xdotool", "search --onlyvisible --name ^250", dir));
            }
            finally { p.Kill(); p.WaitForExit(); }
        }
    }

    [Fact]
    public void ClearKeyButtonDeletesSavedKeyAndExits()
    {
        serve("");
        Assert.Equal(0, import(key));
        // A launcher.exe that cannot start keeps the connected window on screen.
        File.WriteAllText(Path.Combine(client, "launcher.exe"), "");
        using (var p = start(""))
        {
            // An accepting listener on 31001 shows the window is connected. The pause gives it
            // time to draw before its geometry is read.
            connect(31001).Dispose();
            Thread.Sleep(1000);
            var id = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name ^250 getwindowgeometry --shell") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
            // Reads the X= and Y= lines of xdotool's --shell output; Substring(2) drops the "X="
            // or "Y=".
            Func<string, int> at = name => int.Parse(id.Split('\n').First(l => l.StartsWith(name + "=")).Substring(2));
            // The action button sits at 24, 179 in the window's client area.
            Assert.Equal(0, run("xdotool", "mousemove " + (at("X") + 74) + " " + (at("Y") + 199) + " click 1", dir));
            // The click must end HeroLink with exit code 0 and remove link.dat.
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(0, p.ExitCode);
            Assert.False(File.Exists(link));
        }
    }

    [Fact]
    public void LiveRebuildNeedsTheFixedOriginal()
    {
        string path = Path.Combine(dir, "Data.jmp"), stage = path + ".250part";
        File.WriteAllBytes(path, archive());
        // Live.Build is called by reflection as a static method taking the archive path and a
        // staging path.
        var build = Assembly.LoadFrom(Path.Combine(bin, "HeroLink.exe")).GetType("Live").GetMethod("Build");
        // With only a plain archive() in the folder, Build must return false and leave no staging
        // file.
        Assert.False((bool)build.Invoke(null, new object[] { path, stage }));
        Assert.False(File.Exists(stage));
    }
}
