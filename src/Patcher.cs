/*
 * Brings the allowed local client files in line with the server's current manifest, then rewrites
 * the launcher config and server list copies. The form's Shown handler runs run on a worker
 * thread. run retries attempt on 502, 503 and 504 responses, and attempt fetches the manifest and
 * configs before calling sync. sync stages each changed file as a .250part file through Live,
 * Delta or a whole download, verifies it, records the job list in a pending file, then swaps the
 * files in. restore uses that list with the .250old and .250new markers to undo an interrupted
 * swap, and installed.json keeps the last applied manifest so files dropped later can be reverted.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Describes the gzip block index fetched by Delta.Build: its expected SHA-256 as lowercase hex and
/// its exact length in bytes.
/// </summary>
public class BlockInfo
{
    public string sha { get; set; }
    public long bytes { get; set; }
}

/// <summary>
/// One manifest entry: path uses forward slashes and must pass target, sha is the lowercase SHA-256
/// of the whole file, and blocks, when present, lets Delta.Build try a block-level update.
/// </summary>
public class PatchFile
{
    public string path { get; set; }
    public string sha { get; set; }
    public long size { get; set; }
    public BlockInfo blocks { get; set; }
}

/// <summary>
/// The server's current version; id appears only in the final progress message, and the serialized
/// manifest is stored as installed.json after a successful swap.
/// </summary>
public class PatchManifest
{
    public string id { get; set; }
    public PatchFile[] files { get; set; }
}

class Patcher : Form
{
    static string root = Application.StartupPath;
    /// <summary>
    /// Working folder for the pending job list and installed.json.
    /// </summary>
    static string cache = Path.Combine(root, ".hero-update");
    static string origin = Environment.GetEnvironmentVariable("HEROLINK_ORIGIN") ?? "https://updates.example/";
    /// <summary>
    /// Path under origin from which the update config and server list are fetched.
    /// </summary>
    static string prefix = "legacy-update/xclient_unpack/bin/";
    static JavaScriptSerializer json = new JavaScriptSerializer();
    Label info; PictureBox bar;

    /// <summary>
    /// Maps a manifest path such as LauncherCfg/PatchMusic/launcher.mp3 into the client folder by
    /// turning its slashes into the platform's directory separator.
    /// </summary>
    static string local(string name) { return Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)); }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of a file's contents, the same form the manifest uses, so
    /// results compare with ordinary string equality.
    /// </summary>
    static string hash(string path)
    {
        using (var h = SHA256.Create()) using (var s = File.OpenRead(path))
            return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }
    static string target(string name)
    {
        // Accepts only Data.jmp, Data1.jmp, png, jpg or bmp images named with 1 to 90 letters,
        // digits, underscores or hyphens under PatchUI or PatchUINew, and the launcher music file;
        // any other name, including one with .. segments, throws before a path is built.
        if (!Regex.IsMatch(name, @"\A(Data1?\.jmp|LauncherCfg/(PatchUI(New)?/[a-zA-Z0-9_-]{1,90}\.(png|jpg|bmp)|PatchMusic/launcher\.mp3))\z"))
            throw new Exception("补丁路径不正确");
        string full = local(name);
        // Walks from the file's folder up to the client root and refuses any existing folder that
        // is a reparse point, so a junction or symbolic link cannot send writes elsewhere.
        for (DirectoryInfo d = new FileInfo(full).Directory; d != null && d.FullName != root; d = d.Parent)
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new Exception("目录不支持链接");
        return full;
    }
    /// <summary>
    /// Writes the bytes to a .250tmp sibling first and only then replaces or moves it over the
    /// target, so the target holds either the old or the complete new contents.
    /// </summary>
    static void atomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string t = path + ".250tmp";
        File.WriteAllBytes(t, data);
        if (File.Exists(path))
            File.Replace(t, path, null);
        else
            File.Move(t, path);
    }
    /// <summary>
    /// For each name in the pending list, a .250old copy is put back; with no .250old but a .250new
    /// marker the file did not exist before, so it is deleted. The list is removed only after every
    /// name is handled, so a crash here repeats the rollback on the next run.
    /// </summary>
    static void restore()
    {
        string p = Path.Combine(cache, "pending");
        if (!File.Exists(p)) return;
        foreach (string n in File.ReadAllLines(p))
        {
            string path = target(n), old = path + ".250old";
            if (File.Exists(old))
                if (File.Exists(path)) File.Replace(old, path, null); else File.Move(old, path);
            else if (File.Exists(path + ".250new"))
                File.Delete(path);
        }
        File.Delete(p);
    }
    static void sync(PatchManifest m, Action<string, int> progress)
    {
        Directory.CreateDirectory(cache);
        // Runs before any hashing so that an earlier interrupted swap is rolled back first.
        restore();
        string installed = Path.Combine(cache, "installed.json");
        // The manifest applied last time; with no record, an empty one means nothing is reverted.
        var old = File.Exists(installed) ? json.Deserialize<PatchManifest>(File.ReadAllText(installed)) : new PatchManifest { files = new PatchFile[0] };
        var jobs = new List<string>();
        var missing = new List<string>();
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.files)
        {
            string path = target(f.path);
            // Rejects a path listed twice (compared without case), a sha that is not 64 lowercase
            // hex digits, and a size outside 1 byte to 3 GiB (3221225472 bytes).
            if (!files.Add(f.path) || !Regex.IsMatch(f.sha, @"\A[a-f0-9]{64}\z") || f.size <= 0 || f.size > 3221225472L) throw new Exception("版本清单异常");
            progress("校验 " + f.path, 0);
            // A file that already matches needs no job; checking the length first avoids hashing a
            // file that cannot match.
            if (File.Exists(path) && new FileInfo(path).Length == f.size && hash(path) == f.sha) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string part = path + ".250part";
            // For this one manifest hash, Live.Build is tried first; when it returns true the
            // staged file is queued without the size and hash check used below.
            if (f.sha == Live.target && Live.Build(path, part)) { jobs.Add(f.path); continue; }
            // The block route needs a local copy to reuse. When Delta.Build returns false the code
            // falls through to a whole download, while an exception from it ends the attempt.
            if (f.blocks != null && File.Exists(path) && Delta.Build(origin + "patches/" + f.sha, path, part, f, progress))
            {
                if (new FileInfo(part).Length != f.size || hash(part) != f.sha) throw new Exception("差异更新校验失败，原文件已保留");
                jobs.Add(f.path); continue;
            }
            using (var client = new WebClient()) using (var src = client.OpenRead(origin + "patches/" + f.sha)) using (var dst = File.Create(part))
            {
                // done counts bytes received, and going past the declared size stops at once;
                // progress shows whole MB and a percent, e.g. 50 MiB of 200 MiB shows 50 / 200 MB
                // and 25.
                var buf = new byte[262144]; long done = 0; int count;
                while ((count = src.Read(buf, 0, buf.Length)) > 0)
                {
                    done += count;
                    if (done > f.size) throw new Exception("下载长度异常");
                    dst.Write(buf, 0, count);
                    progress("完整下载 " + f.path + "   " + (done / 1048576) + " / " + (f.size / 1048576) + " MB", (int)(100 * done / f.size));
                }
            }
            if (new FileInfo(part).Length != f.size || hash(part) != f.sha) throw new Exception("文件校验失败，请重试");
            jobs.Add(f.path);
        }
        // A file in the previous manifest but not in this one returns to its state before the
        // first update: its .250base copy is staged as the new contents, or, when a .250absent
        // marker shows there was no file, it is listed for removal. With neither, no update ever
        // changed it, so it is left as it is.
        foreach (var f in old.files)
            if (!files.Contains(f.path))
            {
                string path = target(f.path);
                if (File.Exists(path + ".250base")) File.Copy(path + ".250base", path + ".250part", true);
                else if (File.Exists(path + ".250absent")) missing.Add(f.path);
                else continue;
                jobs.Add(f.path);
            }
        // Nothing changed, so there is no game check, no backup and no pending file.
        if (jobs.Count == 0) return;
        // The swap may not start while a game process from this folder is running.
        if (Instance.InUse(root)) throw new Exception("请退出本目录的游戏后更新");
        foreach (string n in jobs)
        {
            string path = target(n);
            File.Delete(path + ".250old"); File.Delete(path + ".250new");
            // .250base or .250absent is written only the first time a file is touched and kept
            // afterwards, so a later revert returns to the original state rather than an
            // intermediate one.
            if (!File.Exists(path + ".250base") && !File.Exists(path + ".250absent"))
            {
                if (File.Exists(path)) File.Copy(path, path + ".250base");
                else File.WriteAllText(path + ".250absent", "");
            }
            // The .250new marker tells restore that this file is new and must be deleted on
            // rollback.
            if (!File.Exists(path)) File.WriteAllText(path + ".250new", "");
        }
        string pending = Path.Combine(cache, "pending");
        // The job list must be on disk before any file moves, because restore relies on it after a
        // crash.
        atomic(pending, Encoding.UTF8.GetBytes(string.Join("\n", jobs)));
        try
        {
            foreach (string n in jobs)
            {
                string path = target(n);
                if (missing.Contains(n))
                {
                    // A removed file is moved aside to .250old instead of deleted, so rollback can
                    // return it.
                    if (File.Exists(path)) File.Move(path, path + ".250old");
                }
                else if (File.Exists(path)) File.Replace(path + ".250part", path, path + ".250old");
                else File.Move(path + ".250part", path);
            }
            // installed.json is written before pending is deleted; a failure at any step of the
            // swap rolls every job back and rethrows.
            atomic(installed, Encoding.UTF8.GetBytes(json.Serialize(m)));
            File.Delete(pending);
        }
        catch { restore(); throw; }
        // Only after success are the .250old copies and .250new markers cleared.
        foreach (string n in jobs) { File.Delete(target(n) + ".250old"); File.Delete(target(n) + ".250new"); }
    }
    public static void run(Action<string, int> progress)
    {
        // Ten attempts in total, the first plus one after each wait, with up to 101 seconds of
        // waiting. Only a WebException carrying a 502, 503 or 504 status is retried; any other
        // error, or a WebException without a response, propagates at once.
        int[] waits = { 2, 4, 8, 12, 15, 15, 15, 15, 15 };
        for (int retry = 0; ; retry++)
            try { attempt(progress); return; }
            catch (WebException e)
            {
                HttpWebResponse h = e.Response as HttpWebResponse;
                int code = h == null ? 0 : (int)h.StatusCode;
                // Closes the error response so its connection is released before the next attempt.
                if (h != null) h.Close();
                if (code != 502 && code != 503 && code != 504) throw;
                if (retry >= waits.Length) throw new Exception("云端更新服务暂不可用（" + code + "），请稍后重新启动。");
                // Counts down one second at a time so the progress text shows the seconds left and
                // the attempt number.
                for (int s = waits[retry]; s > 0; s--)
                {
                    progress("云端服务暂不可用（" + code + "），" + s + " 秒后自动重试   " + (retry + 1) + " / " + waits.Length, 0);
                    Thread.Sleep(1000);
                }
            }
    }
    static void attempt(Action<string, int> progress)
    {
        using (var client = new WebClient())
        {
            client.Encoding = Encoding.UTF8;
            progress("检查云端版本…", 0);
            // All three downloads finish before sync changes anything on disk.
            PatchManifest m = json.Deserialize<PatchManifest>(client.DownloadString(origin + "patches/current"));
            byte[] cfg = client.DownloadData(origin + prefix + "launchercfg/newupdatecfg.xml");
            byte[] list = client.DownloadData(origin + prefix + "config/serverlist.ini");
            // The config is accepted only if it refers back to origin's legacy-update path, and
            // the server list must be at least 40 bytes; otherwise nothing is written.
            if (!Encoding.UTF8.GetString(cfg).Contains(origin + "legacy-update") || list.Length < 40) throw new Exception("云端版本信息无效");

            sync(m, progress);
            // Config and server list copies are written only after sync succeeds, each through
            // atomic.
            foreach (string name in new[]{"LauncherCfg/NewUpdateCfg.xml","LauncherCfg/PatchTemp/NewUpdateCfg.xml","Config/NewUpdateCfg.xml"}) atomic(local(name), cfg);
            foreach (string name in new[]{"LauncherCfg/PatchTemp/serverlist.ini","LauncherCfg/PatchTemp/qx/serverlist.ini","qx/Config/ServerList.ini"}) atomic(local(name), list);
            // This copy holds every byte of the list XORed with 19 instead of the plain bytes.
            atomic(local("Config/ServerList.ini"), list.Select(x => (byte)(x ^ 19)).ToArray());
            progress("版本已同步   " + m.id, 100);
        }
    }
    public Patcher()
    {
        Text = "250 英雄  ·  客户端更新";
        StartPosition = FormStartPosition.CenterScreen;
        ControlBox = false;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        ClientSize = new Size(880, 550);
        Font = new Font("Microsoft YaHei UI", 10);
        BackgroundImageLayout = ImageLayout.Stretch;
        string ui = local("LauncherCfg/PatchUINew/");
        // The loaded image is copied into a new Bitmap and disposed, so the form does not hold the
        // file open.
        if (File.Exists(ui + "local250-background-slogan.png")) { using (Image src = Image.FromFile(ui + "local250-background-slogan.png")) BackgroundImage = new Bitmap(src); }

        info = new Label { AutoSize = false, Height = 38, Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(26, 23, 46), ForeColor = Color.White };
        bar = new PictureBox { Height = 12, SizeMode = PictureBoxSizeMode.StretchImage, BackColor = Color.Gold };
        if (File.Exists(ui + "progressbarline.png")) using (Image src = Image.FromFile(ui + "progressbarline.png")) bar.Image = new Bitmap(src);
        Controls.Add(info); Controls.Add(bar);
        bar.Top = ClientSize.Height - 50;

        // Runs the update on a thread-pool thread so the window stays responsive; the callback
        // drops repeats of the same text and value and passes changes to the UI thread through
        // BeginInvoke.
        Shown += async (s, e) =>
        {
            try
            {
                int last = -1;
                string prev = "";
                await Task.Run(delegate { run(delegate(string t, int v) {
                    if (last == v && t == prev) return;
                    last = v; prev = t;
                    // Width follows the percentage, e.g. 50 on an 880-pixel client area gives 440.
                    BeginInvoke((Action)delegate { info.Text = t; bar.Width = ClientSize.Width * v / 100; });
                }); });
                // A short pause keeps the final message visible before the dialog closes with OK;
                // any failure shows the message and closes with Cancel.
                await Task.Delay(450);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { MessageBox.Show("更新未完成。\n" + ex.Message); DialogResult = DialogResult.Cancel; }
            Close();
        };

    }
}

static class Instance
{
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(int rights, bool inherit, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr handle, int flags, StringBuilder path, ref int size);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Reports whether a process named 300 or 300qx is running from the client folder, comparing
    /// its executable's folder with root without case. A process that cannot be opened, or whose
    /// image path cannot be read, counts as in use, so doubt blocks the swap.
    /// </summary>
    public static bool InUse(string root)
    {
        foreach (string name in new[]{"300","300qx"})
            foreach (Process p in Process.GetProcessesByName(name))
            using (p)
            {
                IntPtr h = OpenProcess(0x1000, false, p.Id);
                if (h == IntPtr.Zero) return true;
                try
                {
                    // n is the buffer size in characters on input and receives the path length on
                    // output.
                    int n = 32768; var sb = new StringBuilder(n);
                    if (!QueryFullProcessImageName(h, 0, sb, ref n)) return true;
                    if (string.Equals(Path.GetDirectoryName(sb.ToString()), root, StringComparison.OrdinalIgnoreCase)) return true;
                }
                finally { CloseHandle(h); }
            }
        return false;
    }
}
