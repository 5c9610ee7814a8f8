/*
 * Stores a personal key encrypted for the current Windows user and checks it with a POST to the
 * web service. It then opens three loopback listeners and relays each accepted game connection
 * over its own secure WebSocket to the gateway path named by that port. The key is saved and the
 * accept loops begin only after the check passes and all three listeners start, so a failed check
 * or busy port leaves the stored file unchanged. A saved key makes startup verify automatically
 * with the window transparent, and the form hides to the tray once the launcher starts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

class HeroLink : Form {
 static readonly string host = Environment.GetEnvironmentVariable("HEROLINK_HOST") ?? "cloud-gateway.example";
 static readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "250Heroes", "link.dat");
 /// <summary>
 /// Each index matches servers[i] in start, and each port number also becomes its gateway path in
 /// connect.
 /// </summary>
 static readonly int[] ports = {31000, 31001, 51048};
 static readonly CancellationToken none = CancellationToken.None;
 TextBox input = new TextBox { Width = 425, Left = 24, Top = 65, UseSystemPasswordChar = true, MaxLength = 64 };
 Label status = new Label { Left = 24, Top = 110, Width = 425, Height = 60, Text = "粘贴注册成功后获得的个人密钥。"};
 Button action = new Button { Left = 24, Top = 179, Width = 195, Height = 42, Text = "验证并连接" };
 Button play = new Button { Left = 240, Top = 179, Width = 209, Height = 42, Text = "打开游戏启动器", Enabled = false };
 NotifyIcon tray = new NotifyIcon();

 /// <summary>
 /// Any failure, such as a missing file or data protected for another user, yields an empty string,
 /// so the box stays empty and auto-start is skipped.
 /// </summary>
 static string read() { try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)); } catch { return ""; } }
 static void save(string key) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser)); }

 static async Task verify(string key) {
  // The key must be H250- followed by exactly 43 letters, digits, underscores or hyphens; anything
  // else fails before any network call.
  if (!Regex.IsMatch(key, @"^H250-[a-zA-Z0-9_-]{43}$")) throw new Exception("密钥格式有误，请复制完整密钥。");
  // Only a body exactly equal to OK passes; an HTTP error status surfaces as WebException, which
  // start maps to its own message.
  using (var w = new WebClient()) { w.Headers["Authorization"] = "Bearer " + key; if (await w.UploadStringTaskAsync(new Uri("https://" + host + "/api/verify"), "POST", "") != "OK") throw new Exception("无法验证密钥。"); }
 }
 static async Task<ClientWebSocket> connect(string key, int port) {
  var ws = new ClientWebSocket();
  // The 12000 ms token bounds only the handshake; on failure the socket is disposed before
  // rethrowing, so callers never receive an unconnected socket.
  try { ws.Options.SetRequestHeader("Authorization", "Bearer " + key); using (var cts = new CancellationTokenSource(12000)) await ws.ConnectAsync(new Uri("wss://" + host + "/gateway/" + port), cts.Token); return ws; }
  catch { ws.Dispose(); throw; }
 }
 /// <summary>
 /// send chooses the direction: true turns each TCP read into one binary frame, false writes
 /// received frame data to TCP. It ends on a zero-byte read or a non-binary frame such as Close.
 /// </summary>
 static async Task pump(ClientWebSocket ws, NetworkStream stream, bool send) {
  var buffer = new byte[16384];
  while (true) {
   if (send) {
    int count = await stream.ReadAsync(buffer, 0, buffer.Length);
    if (count == 0) break;
    await ws.SendAsync(new ArraySegment<byte>(buffer, 0, count), WebSocketMessageType.Binary, true, none);
   } else {
    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), none);
    if (result.MessageType != WebSocketMessageType.Binary) break;
    await stream.WriteAsync(buffer, 0, result.Count);
   }
  }
 }
 async void bridge(TcpClient client, string key, int port) {
  try {
   using (client) using (var ws = await connect(key, port)) {
    client.NoDelay = true;
    var stream = client.GetStream();
    var up = pump(ws, stream, true);
    var down = pump(ws, stream, false);
    status.Text = "已接入云端游戏服务。游戏中请保持本窗口运行。";
    // Whichever direction ends first triggers teardown; aborting the socket and closing the client
    // makes the other pump fail, and WhenAll swallows that so a normal hang-up shows no failure
    // text.
    await Task.WhenAny(up, down);
    ws.Abort(); client.Close();
    try { await Task.WhenAll(up, down); } catch { }
   }
  } catch { status.Text = "云端连接失败，请检查网络或重新验证密钥。"; }
 }
 async void listen(TcpListener server, string key, int port) {
  // bridge is not awaited, so each client runs concurrently while the loop keeps accepting; the
  // loop ends only when accepting throws.
  try { while (true) bridge(await server.AcceptTcpClientAsync(), key, port); } catch { status.Text = "监听已关闭，请重新打开云服启动器。"; }
 }
 async void start() {
  string key = input.Text.Trim();
  // Declared outside try so the catch can stop whichever listeners started; unstarted slots stay
  // null.
  var servers = new TcpListener[ports.Length];
  input.Enabled = action.Enabled = false; status.Text = "正在验证密钥…";
  try {
   await verify(key);
   // ExclusiveAddressUse makes a port already held elsewhere fail with SocketException, which the
   // catch reports as port busy.
   for (int i = 0; i < ports.Length; i++) { servers[i] = new TcpListener(IPAddress.Loopback, ports[i]); servers[i].ExclusiveAddressUse = true; servers[i].Start(); }
   save(key);
   for (int i = 0; i < ports.Length; i++) listen(servers[i], key, ports[i]);
   status.Text = "验证成功。请保持本窗口运行，使用对应账号登录。";
   action.Text = "清除密钥并退出"; action.Enabled = true; play.Enabled = true; play.PerformClick();
  } catch (Exception e) {
   foreach (var server in servers) if (server != null) server.Stop();
   status.Text = e is SocketException ? "端口已占用，请关闭旧网关或重复打开的云服启动器。" : e is WebException ? "验证失败，请检查网络和密钥。" : e.Message;
   // An auto-start from a saved key runs with Opacity 0, so a failure must make the window visible
   // again.
   Opacity = 1; input.Enabled = action.Enabled = true;
  }
 }
 HeroLink() {
  Text = "250英雄  ·  云服启动器"; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 10); ClientSize = new Size(475, 245);
  FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; BackColor = Color.FromArgb(21, 23, 39); ForeColor = Color.White;
  play.ForeColor = action.ForeColor = Color.Black; action.BackColor = play.BackColor = Color.PeachPuff;
  Controls.AddRange(new Control[] { new Label { Text = "个人登录密钥", Left = 24, Top = 25, Width = 220 }, input, status, action, play });
  // play.Enabled serves as the connected flag: once set, this button deletes the key file and
  // closes instead of starting.
  action.Click += (s, e) => { if (play.Enabled) { File.Delete(file); Close(); } else start(); };
  tray.Icon = SystemIcons.Application; tray.Text = "250英雄 · 云服启动器"; tray.DoubleClick += (s, e) => { Opacity = 1; Show(); WindowState = FormWindowState.Normal; Activate(); };
  tray.ContextMenu = new ContextMenu(new[] { new MenuItem("显示启动器", (s,e) => { Opacity = 1; Show(); WindowState = FormWindowState.Normal; Activate(); }), new MenuItem("退出云服连接", (s,e) => Close()) });
  FormClosed += (s,e) => tray.Dispose();
  play.Click += (s, e) => {
   try { Process.Start(new ProcessStartInfo(Path.Combine(Application.StartupPath, "launcher.exe")) { WorkingDirectory = Application.StartupPath, UseShellExecute = true }); tray.Visible = true; Hide(); }
   catch { Opacity = 1; status.Text = "请将云服启动器放在 launcher.exe 所在目录，或手动启动游戏。"; }
  };
  input.Text = read(); Shown += (s, e) => { if (input.Text.Length > 0) { Opacity = 0; start(); } };
 }
 static async Task probe(string path) {
  string key = File.ReadAllText(path).Trim(); await verify(key);
  // Every gateway must accept; for the first two the service must also send a non-empty message
  // within 8000 ms, otherwise this throws and the key is not saved.
  foreach (var port in ports) { using (var ws = await connect(key, port)) if (port != 51048) { using (var tc = new CancellationTokenSource(8000)) { var r = await ws.ReceiveAsync(new ArraySegment<byte>(new byte[1024]), tc.Token); if (r.Count == 0) throw new Exception(); } } }
  save(key);
 }
 [STAThread]
 static int Main(string[] args) {
  ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
  // Exit codes: 0 imported, 2 web request error, 3 WebSocket error, 4 any other failure, including
  // a bad key format.
  if (args.Length == 2 && args[0] == "--import") { try { probe(args[1]).GetAwaiter().GetResult(); return 0; } catch (WebException) { return 2; } catch (WebSocketException) { return 3; } catch { return 4; } }
  Application.EnableVisualStyles();
  if (args.Length == 1 && args[0] == "--check") { try { Patcher.run(delegate {}); return 0; } catch { return 9; } }
  // The named mutex allows one instance per session; a second start exits with 1.
  bool created; using (var mutex = new Mutex(true, "Local\\HeroLink8596", out created)) {
   if (!created) { MessageBox.Show("云服启动器已在运行，请从系统托盘打开。"); return 1; }
   if (!File.Exists(Path.Combine(Application.StartupPath, "launcher.exe"))) { MessageBox.Show("请把云服启动器放在游戏 launcher.exe 所在目录。"); return 1; }
   using (var patch = new Patcher()) if (patch.ShowDialog() != DialogResult.OK) return 1;
   Application.Run(new HeroLink());
  }
  return 0;
 }
}
