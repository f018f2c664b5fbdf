/*
 * Downloads a signed file list over HTTPS and makes the local client folder match it exactly. It
 * then logs in and starts the game executable with arguments issued by the server. Every remote
 * document must pass SignedObject's RSA check against the embedded key before any field is read.
 * LoadEndpoint must run first, because it sets BaseUrl, which Url and Request depend on. Update
 * stages the changed files, moves them into place with backups, verifies the whole folder again,
 * and undoes its moves in reverse on any failure. The static Manifest, Files and Release fields
 * are written by LoadManifest or --verify-local and read by Update, Launch and VerifyExtras.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class CloudLauncher
{
    /// <summary>
    /// SignedObject checks every signature against this key, so an envelope signed by any other key
    /// is rejected.
    /// </summary>
    private const string PublicKey = "<RSAKeyValue><Modulus>qUKwU4AmRphSU6dmq8ZbFYw5IiNLnERvHNIQRjYva6jOxt4UW2XI25RVoOUhsQoeFr5X1kLWzUmMBNqgCuEqgbPSesdS8Gp49hUtkJTqSGu2oaAAr+/SUOVrvuncgkno5zNcYTNtpKxd3jBsum4sBFhfsI+n+0dmHtSCGARVTVSMFLGE1MEKMpeEVaXUK2OonwDtmziwYPz5T5ftBZtXCa+0pTRlTIieC4d+j/TM3H0Ks256Nf7XMVKsP4TQfWeCx/k3MWm/igQujSDUy/kfrgmVc4jR+ZObna+bX7orxhYgdTrgUJaJkE1bSKvWR0Q5ngzGnAaSWLau4AaXu7Q00qAnwXxfiyesXrKYobhk5NI5xRwyvGhArzUww0CX4g6ABkq1dD8c4JFdRR/4qfU9iOSicr2/VDUC6v6qu/xM8CnRbi5mqNjR4nsfezxmcVKorWSZNLaLjglCUjVs9/ugzODBjwhsvmHXXyQkQ/v9W1qziNCIUfzVe6bAwckBgtYD</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Every path that SafePath returns must lie below this folder. OfflineUpdateTest points it at
    /// a temporary folder.
    /// </summary>
    private static string Root = AppDomain.CurrentDomain.BaseDirectory;
    private static Uri BaseUrl;
    /// <summary>
    /// The 4 MiB limit matches the cap that Get enforces on downloaded bodies.
    /// </summary>
    private static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4194304 };
    private static Dictionary<string, object> Manifest;
    private static List<Dictionary<string, object>> Files;
    private static string Release;
    /// <summary>
    /// These hooks are set only by OfflineUpdateTest. When they are non-null, Get and Download read
    /// from them instead of the network, and Update calls TestApplied after each file is placed, so
    /// a test can force a failure partway through an install.
    /// </summary>
    private static Func<string, byte[]> TestGet;
    private static Func<string, Stream> TestOpen;
    private static Action<string> TestApplied;
    private static Dictionary<string, object> Obj(object o) { return (Dictionary<string, object>)o; }
    /// <summary>
    /// A missing key throws KeyNotFoundException, and a null value becomes an empty string.
    /// </summary>
    private static string S(Dictionary<string, object> o, string k) { return Convert.ToString(o[k]); }
    private static void LoadEndpoint(string path = null)
    {
        // The envelope is read from server.json beside the program unless a path is passed, as
        // --verify-endpoint does.
        var endpoint = SignedObject(File.ReadAllBytes(path ?? Path.Combine(Root, "server.json")));
        // The purpose tag keeps a validly signed envelope made for another use from being accepted
        // as the endpoint.
        if (S(endpoint, "purpose") != "fs2006-endpoint") throw new Exception("伺服器設定簽章用途不符。");
        var raw = S(endpoint, "public_url").Trim();
        BaseUrl = new Uri(raw, UriKind.Absolute);
        // Only a bare https origin is accepted, with no credentials, no path other than "/", no
        // query and no fragment. This keeps Url's relative resolution landing on fixed server
        // paths.
        if (BaseUrl.Scheme != "https" || !string.IsNullOrEmpty(BaseUrl.UserInfo) || BaseUrl.AbsolutePath != "/" || !string.IsNullOrEmpty(BaseUrl.Query) || !string.IsNullOrEmpty(BaseUrl.Fragment)) throw new Exception("伺服器網址必須是有效的 HTTPS 首頁網址。");
        // This setting is process-wide, so it applies to every later request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }
    /// <summary>
    /// Leading slashes are stripped so the path resolves beneath BaseUrl. For example,
    /// "/api/manifest" becomes the origin followed by /api/manifest.
    /// </summary>
    private static Uri Url(string path) { return new Uri(BaseUrl, path.TrimStart('/')); }
    private static HttpWebRequest Request(string path, string token)
    {
        var req = (HttpWebRequest)WebRequest.Create(Url(path));
        // Each request gets 20-second timeouts, does not follow redirects and bypasses the system
        // proxy. Get then rejects any status other than 200.
        req.Timeout = 20000; req.ReadWriteTimeout = 20000; req.AllowAutoRedirect = false; req.Proxy = null;
        if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
        return req;
    }
    private static byte[] Get(string path)
    {
        if (TestGet != null) return TestGet(path);
        using (var resp = (HttpWebResponse)Request(path, null).GetResponse())
        {
            if (resp.StatusCode != HttpStatusCode.OK) throw new Exception("下載服務異常。");
            using (var ms = new MemoryStream())
            {
                using (var input = resp.GetResponseStream())
                {
                    var buf = new byte[8192]; int n;
                    // The body is copied in 8 KiB chunks, and the size is checked after each
                    // write. A body of exactly 4 MiB passes, while one byte more throws.
                    while ((n = input.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > 4 * 1024 * 1024) throw new Exception("版本清單過大。"); }
                }
                return ms.ToArray();
            }
        }
    }
    /// <summary>
    /// Sends the body as JSON, with a bearer token when one is given. It returns the parsed reply
    /// only if the reply has an "ok" field that is true.
    /// </summary>
    private static Dictionary<string, object> Post(string path, object body, string token)
    {
        var req = Request(path, token); req.Method = "POST"; req.ContentType = "application/json";
        var raw = Encoding.UTF8.GetBytes(Json.Serialize(body)); req.ContentLength = raw.Length;
        try
        {
            using (var st = req.GetRequestStream()) st.Write(raw, 0, raw.Length);
            using (var resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var obj = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                if (!obj.ContainsKey("ok") || !Convert.ToBoolean(obj["ok"])) throw new Exception("伺服器拒絕此操作。");
                return obj;
            }
        }
        catch (WebException) { throw new Exception("連線或驗證失敗。請檢查帳密、連線，或稍後再試。"); }
    }
    /// <summary>
    /// The envelope is JSON holding base64 "payload" and "signature" fields. The SHA-256 of the raw
    /// payload bytes is verified with RSA, and the payload is parsed only after verification
    /// succeeds.
    /// </summary>
    private static Dictionary<string, object> SignedObject(byte[] envelope)
    {
        var outer = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(envelope));
        var payload = Convert.FromBase64String(S(outer, "payload")); var signature = Convert.FromBase64String(S(outer, "signature"));
        using (var rsa = new RSACryptoServiceProvider())
        {
            // With PersistKeyInCsp set to false, the imported key is not kept in the machine's key
            // container.
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(PublicKey);
            using (var sha = SHA256.Create()) if (!rsa.VerifyHash(sha.ComputeHash(payload), CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("版本簽章不正確，禁止下載與啟動。");
        }
        return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
    }
    /// <summary>
    /// Adds the manifest rules on top of the signature check. The schema must be 1 and the sequence
    /// positive. Each path must pass SafePath and be unique, each hash must be 64 lowercase hex
    /// characters, and each size must be non-negative. The list must include the game executable.
    /// </summary>
    internal static Dictionary<string, object> ReadSigned(byte[] envelope)
    {
        var m = SignedObject(envelope);
        if (Convert.ToInt32(m["schema"]) != 1) throw new Exception("版本格式不支援。");
        if (Convert.ToInt64(m["sequence"]) <= 0) throw new Exception("版本序號無效。");
        // The comparison ignores case because Windows does, so "client/A.dat" and "client/a.dat"
        // would be the same file on disk.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in (System.Collections.IEnumerable)m["files"])
        {
            var f = Obj(o); var p = S(f, "path"); SafePath(p);
            // Uppercase hex is refused, which matches the lowercase output of Hash.
            if (!paths.Add(p) || !Regex.IsMatch(S(f, "sha256"), "^[0-9a-f]{64}$") || Convert.ToInt64(f["size"]) < 0) throw new Exception("版本檔案清單無效。");
        }
        if (!paths.Contains("client/FreeStyle.exe")) throw new Exception("版本缺少遊戲執行檔。");
        return m;
    }
    private static void LoadManifest()
    {
        // Release and Manifest stay set even if the downgrade check below throws.
        Manifest = ReadSigned(Get("/api/manifest"));
        Release = S(Manifest, "release");
        var installed = Path.Combine(Root, "installed-release.json");
        if (File.Exists(installed))
        {
            var old = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(installed, Encoding.UTF8));
            // Refuses to go backwards. For example, a recorded sequence of 7 against a server
            // sequence of 6 throws, while 7 against 7 passes, so the same release can be
            // reinstalled.
            if (old.ContainsKey("sequence") && Convert.ToInt64(old["sequence"]) > Convert.ToInt64(Manifest["sequence"])) throw new Exception("拒絕自動降級到較舊版本。");
        }
        Files = new List<Dictionary<string, object>>();
        foreach (var o in (System.Collections.IEnumerable)Manifest["files"]) Files.Add(Obj(o));
    }
    /// <summary>
    /// Maps a manifest path to an absolute path under Root, or throws.
    /// </summary>
    internal static string SafePath(string relative)
    {
        // The path must start with "client/" and use only forward slashes. A backslash, a colon or
        // an empty segment is rejected.
        if (string.IsNullOrEmpty(relative) || !relative.StartsWith("client/", StringComparison.Ordinal) || relative.Contains("\\") || relative.Contains(":") || relative.Contains("//")) throw new Exception("無效的更新路徑。");
        // Windows drops trailing spaces and dots, so "data." would name the same folder as "data".
        // Segments like these are refused, as are "." and "..".
        foreach (var part in relative.Split('/')) if (part == "." || part == ".." || part.Length == 0 || part.TrimEnd(' ', '.') != part) throw new Exception("無效的更新路徑。");
        var target = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // A separator is appended to Root so that a sibling folder whose name starts with Root's
        // name cannot pass the prefix test.
        if (!target.StartsWith(Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("更新路徑超出遊戲目錄。");
        var rootPath = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar);
        // Walks from the target up to Root itself and rejects any existing part that is a reparse
        // point, such as a symbolic link or junction. Parts that do not exist yet are skipped.
        for (var current = target; !string.IsNullOrEmpty(current) && (current.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || string.Equals(current, rootPath, StringComparison.OrdinalIgnoreCase)); current = Path.GetDirectoryName(current))
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Exception("遊戲路徑不可使用連結。");
        return target;
    }
    private static bool Match(Dictionary<string, object> row)
    {
        var p = SafePath(S(row, "path"));
        // Because && short-circuits, a file of the wrong size is never hashed.
        return File.Exists(p) && new FileInfo(p).Length == Convert.ToInt64(row["size"]) && Hash(p) == S(row, "sha256");
    }
    private static string Hash(string file)
    {
        // The output is lowercase hex without dashes, the same form the manifest requires.
        // FileShare.Read lets other readers open the file at the same time.
        using (var stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    private static string HashBytes(byte[] b)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }
    private static void GameClosed()
    {
        // Throws as soon as any process with the game's name is found.
        foreach (var p in Process.GetProcessesByName("FreeStyle")) { p.Dispose(); throw new Exception("請先關閉遊戲，才能驗證、更新或啟動。"); }
    }
    /// <summary>
    /// Writes into a new file, since CreateNew fails if one exists. It stops as soon as more bytes
    /// arrive than expected, then checks the exact size and hash after the streams close. A partial
    /// file is left in the staging folder.
    /// </summary>
    private static void Download(string url, string target, long expectedSize, string expectedHash, Action<string> status)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        long total = 0;
        WebResponse response = null;
        try
        {
            Stream input;
            if (TestOpen != null) input = TestOpen(url);
            else { response = Request(url, null).GetResponse(); input = response.GetResponseStream(); }
            using (input)
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[512 * 1024]; int n; long reported = 0;
                // Progress is reported only when more than 4 MiB has arrived since the last
                // report. For a 10 MiB file read in 512 KiB chunks, the first report comes at 4.5
                // MiB and reads "4 / 10 MB", because the division is integer.
                while ((n = input.Read(buf, 0, buf.Length)) > 0) { total += n; if (total > expectedSize) throw new Exception("下載檔案大小不符。"); output.Write(buf, 0, n); if (total - reported > 4 * 1024 * 1024) { status("下載中：" + (total / 1048576) + " / " + (expectedSize / 1048576) + " MB"); reported = total; } }
            }
        }
        finally { if (response != null) response.Dispose(); }
        if (total != expectedSize || Hash(target) != expectedHash) throw new Exception("下載檔案驗證失敗；遊戲保持關閉。");
    }
    /// <summary>
    /// Walks the client folder and throws on any link, and on any file not in the manifest. The
    /// exceptions are top-level game.cfg, log.txt, .log and .dmp files, and .bmp, .png or .jpg
    /// images under a screenshot folder.
    /// </summary>
    private static void VerifyExtras()
    {
        var clientRoot = Path.Combine(Root, "client");
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // SafePath returns absolute paths, so this set can be compared directly with the paths
        // Directory.GetFiles returns.
        foreach (var f in Files) expected.Add(SafePath(S(f, "path")));
        if (!Directory.Exists(clientRoot)) throw new Exception("遊戲尚未下載。");
        var stack = new Stack<string>(); stack.Push(clientRoot);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) throw new Exception("遊戲路徑不可使用連結。");
            foreach (var sub in Directory.GetDirectories(d)) stack.Push(sub);
            foreach (var file in Directory.GetFiles(d))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new Exception("遊戲檔案不可使用連結。");
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // Builds the path relative to the client folder with forward slashes. For example,
                // "…\client\ScreenShot\a.png" becomes "ScreenShot/a.png".
                var relative = file.Substring(clientRoot.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                // The exemption applies only at the top level, so "logs/x.log" still counts as an
                // extra file.
                bool volatileFile = relative.IndexOf('/') < 0 && (relative.Equals("game.cfg", StringComparison.OrdinalIgnoreCase) || relative.Equals("log.txt", StringComparison.OrdinalIgnoreCase) || ext == ".log" || ext == ".dmp");
                bool screenshot = (relative.StartsWith("ScreenShot/", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("Screenshot/", StringComparison.OrdinalIgnoreCase)) && (ext == ".bmp" || ext == ".png" || ext == ".jpg");
                if (!expected.Contains(file) && !volatileFile && !screenshot) throw new Exception("偵測到版本外的檔案：" + relative + "。請移出後重試。");
            }
        }
    }
    /// <summary>
    /// Returns true only when a new launcher has been started and the caller should close.
    /// </summary>
    private static bool Update(Action<string> status)
    {
        GameClosed(); LoadManifest();
        // A UTC timestamp plus 8 hex characters from a new GUID names both this run's staging
        // folder and its backups folder.
        var txId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var staging = Path.Combine(Root, ".update", txId); Directory.CreateDirectory(staging);
        var pending = new List<Dictionary<string, object>>();
        var index = 0;
        foreach (var row in Files)
        {
            status("檢查檔案 " + (++index) + " / " + Files.Count + "：" + S(row, "path"));
            if (!Match(row))
            {
                // Each staged file is named by its position in the pending list, starting with
                // "0.download".
                var tmp = Path.Combine(staging, pending.Count + ".download");
                // The path is escaped, then "%2F" is turned back into "/", so "client/a b.dat" is
                // requested as "/files/client/a%20b.dat".
                Download("/files/" + Uri.EscapeDataString(S(row, "path")).Replace("%2F", "/"), tmp, Convert.ToInt64(row["size"]), S(row, "sha256"), status);
                pending.Add(new Dictionary<string, object> { { "row", row }, { "tmp", tmp } });
            }
        }
        var applied = new List<Dictionary<string, object>>();
        try
        {
            foreach (var item in pending)
            {
                var row = Obj(item["row"]);
                // Backups mirror the manifest path under backups/<txId>.
                var target = SafePath(S(row, "path")); var backup = Path.Combine(Root, "backups", txId, S(row, "path").Replace('/', Path.DirectorySeparatorChar));
                item["target"] = target; item["backup"] = backup; item["existed"] = File.Exists(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // The existing file is moved aside, not deleted, so a rollback can put it back.
                if (File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Move(target, backup); }
                // The item is recorded before the new file is moved in, so a failed move still
                // gets its backup restored.
                applied.Add(item);
                File.Move(S(item, "tmp"), target);
                if (!Match(row)) throw new Exception("套用後驗證失敗。");
                if (TestApplied != null) TestApplied(target);
            }
            // After all files are placed, the folder is scanned for extra files and every row is
            // checked again, including rows that matched before the update.
            VerifyExtras();
            foreach (var row in Files) if (!Match(row)) throw new Exception("完整檔案驗證未通過。");
        }
        catch { applied.Reverse(); foreach (var item in applied) { var target = S(item, "target"); var backup = S(item, "backup"); if (File.Exists(target)) File.Delete(target); if (Convert.ToBoolean(item["existed"]) && File.Exists(backup)) File.Move(backup, target); } throw; }
        // The sequence is recorded only after full verification, and LoadManifest later uses it to
        // refuse downgrades.
        File.WriteAllText(Path.Combine(Root, "installed-release.json"), Json.Serialize(new { release = Release, sequence = Convert.ToInt64(Manifest["sequence"]), updated_at = DateTime.UtcNow.ToString("o") }), Encoding.UTF8);
        if (Manifest.ContainsKey("launcher"))
        {
            var launcher = Obj(Manifest["launcher"]);
            var current = Process.GetCurrentProcess().MainModule.FileName;
            // The running launcher is compared by hash alone. If it differs, the signed
            // replacement is downloaded into staging and started as a helper with this process's
            // ID and the launcher path. Returning true lets the window close, so the helper can
            // wait for this process to exit.
            if (Hash(current) != S(launcher, "sha256"))
            {
                var tmp = Path.Combine(staging, "FreeStyle2006.exe");
                Download("/downloads/FreeStyle2006.exe", tmp, Convert.ToInt64(launcher["size"]), S(launcher, "sha256"), status);
                var psi = new ProcessStartInfo(tmp, "--self-update " + Process.GetCurrentProcess().Id + " \"" + Path.Combine(Root, "FreeStyle2006.exe") + "\"");
                psi.UseShellExecute = false; psi.WorkingDirectory = Root; Process.Start(psi);
                return true;
            }
        }
        return false;
    }
    private static bool Launch(string user, string password, string mode, Action<string> status)
    {
        // The name must be a lowercase letter followed by 3–13 lowercase letters, digits or
        // underscores, so 4–14 characters in all. This matches the text box's MaxLength of 14.
        if (!Regex.IsMatch(user, "^[a-z][a-z0-9_]{3,13}$")) throw new Exception("帳號需為4–14位小寫英文、數字或底線，並以英文開頭。");
        // If a launcher update was started, Launch returns at once without logging in.
        if (Update(status)) return true;
        var login = Post("/api/login", new { username = user, password = password }, null);
        var token = S(login, "access_token");
        var challenge = Post("/api/challenge", new { }, token);
        // The files are checked again after login and just before the list is sent, which catches
        // changes made since Update.
        foreach (var f in Files) if (!Match(f)) throw new Exception("遊戲檔案已變動，禁止啟動。");
        VerifyExtras();
        var launch = Post("/api/launch", new { challenge = S(challenge, "challenge"), release = Release, files = Files, mode = mode }, token);
        var server = S(launch, "server"); IPAddress ip;
        // The server address must be a literal IPv4 address. Host names and IPv6 addresses are
        // refused.
        if (!IPAddress.TryParse(server, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) throw new Exception("遊戲端點無效。");
        // The key must parse as a GUID, and the server must echo back the exact username typed.
        Guid key; if (!Guid.TryParse(S(launch, "launcher_key"), out key) || S(launch, "username") != user) throw new Exception("登入授權無效。");
        var args = "0," + user + ",0," + Convert.ToInt64(launch["account_id"]) + ",0," + server + "," + Convert.ToInt32(launch["login_port"]) + ",0," + key.ToString();
        var streams = new List<FileStream>();
        try
        {
            // Every listed file is held open read-only with FileShare.Read until Process.Start
            // returns, so writers are blocked while the game starts. If any file fails to open,
            // the game is not started.
            foreach (var row in Files) streams.Add(File.Open(SafePath(S(row, "path")), FileMode.Open, FileAccess.Read, FileShare.Read));
            Process.Start(new ProcessStartInfo(SafePath("client/FreeStyle.exe"), args) { UseShellExecute = false, WorkingDirectory = Path.Combine(Root, "client") });
        }
        finally { foreach (var stream in streams) stream.Dispose(); }
        return false;
    }
    /// <summary>
    /// Runs as the helper copy started from staging. The arguments are the flag, the old process ID
    /// and the target launcher path.
    /// </summary>
    private static int SelfUpdate(string[] a)
    {
        if (a.Length != 3) throw new Exception("invalid update invocation");
        var target = Path.GetFullPath(a[2]);
        if (Path.GetFileName(target) != "FreeStyle2006.exe") throw new Exception("invalid launcher target");
        var current = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
        var stagingRoot = Path.Combine(Path.GetDirectoryName(target), ".update") + Path.DirectorySeparatorChar;
        // The helper must be running from the .update folder next to the target.
        if (!current.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("updater helper is outside the owned staging directory");
        // The process ID must belong to the launcher at the target path, and the helper waits up
        // to 20 seconds for it to exit. ArgumentException, raised when that process is already
        // gone, is ignored.
        try { var old = Process.GetProcessById(int.Parse(a[1])); if (!string.Equals(old.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) throw new Exception("update owner mismatch"); if (!old.WaitForExit(20000)) throw new Exception("launcher still running"); }
        catch (ArgumentException) { }
        // The old launcher is renamed with a UTC timestamp suffix instead of being deleted. If the
        // copy fails, it is moved back.
        var backup = target + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        if (File.Exists(target)) File.Move(target, backup);
        try { File.Copy(Process.GetCurrentProcess().MainModule.FileName, target, false); }
        catch { if (File.Exists(backup)) File.Move(backup, target); throw; }
        // The new launcher is started without arguments, which opens the normal window.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
        return 0;
    }
    /// <summary>
    /// Runs Update against a local fixture folder inside a fresh temporary Root. It covers a clean
    /// install, a forced rollback, a repair, an extra file, a corrupted envelope and a downgrade.
    /// The count of passed expectations is written as JSON to the result path.
    /// </summary>
    private static int OfflineUpdateTest(string[] args)
    {
        if (args.Length != 3) throw new Exception("fixture and result paths required");
        var fixture = Path.GetFullPath(args[1]);
        Root = Path.Combine(Path.GetTempPath(), "FS2006Update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        BaseUrl = new Uri("https://offline-fixture.invalid");
        var good = File.ReadAllBytes(Path.Combine(fixture, "manifest.json"));
        // A false expectation throws and ends the run. Main then returns 1 and writes the error
        // file.
        int passed = 0; Action<bool> expect = v => { if (!v) throw new Exception("offline updater assertion failed"); passed++; };
        TestGet = p => good;
        // Turns a "/files/…" request back into a file inside the fixture folder by unescaping it.
        TestOpen = p => { var rel = Uri.UnescapeDataString(p.Substring("/files/".Length)); return File.OpenRead(Path.Combine(fixture, rel.Replace('/', Path.DirectorySeparatorChar))); };
        Action<string> status = text => { };
        expect(!Update(status));
        foreach (var f in Files) expect(Match(f));
        expect(File.Exists(Path.Combine(Root, "installed-release.json")));
        var target = SafePath("client/FreeStyle.exe"); 
        // Damages the executable so that the next Update has to replace it.
        var oldBytes = File.ReadAllBytes(target); File.WriteAllText(target, "damaged old game"); var damagedBytes = File.ReadAllBytes(target);
        // The hook throws after the first file is placed. The test then expects the damaged bytes
        // to be back, which proves the rollback restored the backup.
        TestApplied = p => { throw new IOException("controlled install failure"); };
        var rolled = false; try { Update(status); } catch (IOException) { rolled = true; }
        expect(rolled); expect(HashBytes(File.ReadAllBytes(target)) == HashBytes(damagedBytes));
        // With the hook removed, Update should succeed and restore the original bytes.
        TestApplied = null; expect(!Update(status)); expect(HashBytes(File.ReadAllBytes(target)) == HashBytes(oldBytes));
        // An unlisted file makes VerifyExtras fail inside Update.
        File.WriteAllText(Path.Combine(Root, "client/unlisted.dll"), "test"); rolled = false; try { Update(status); } catch (Exception) { rolled = true; }
        expect(rolled); File.Delete(Path.Combine(Root, "client/unlisted.dll"));
        // Flips one bit near the end of the envelope, and Update is expected to throw.
        var corrupt = (byte[])good.Clone(); corrupt[corrupt.Length - 12] ^= 1; TestGet = p => corrupt;
        rolled = false; try { Update(status); } catch (Exception) { rolled = true; }
        expect(rolled); TestGet = p => good;
        var store = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Root, "installed-release.json")));
        // Recording long.MaxValue makes any manifest sequence look older, so the downgrade check
        // must fire.
        store["sequence"] = long.MaxValue; File.WriteAllText(Path.Combine(Root, "installed-release.json"), Json.Serialize(store));
        rolled = false; try { Update(status); } catch (Exception) { rolled = true; }
        expect(rolled);
        File.WriteAllText(args[2], Json.Serialize(new { ok = true, tests = passed, root = Root, transport = "local transport fixture", real_replay_attempted = false }));
        return 0;
    }
    /// <summary>
    /// Handles command-line modes first, then falls back to the window. When there are no
    /// arguments, errors appear in a message box. Otherwise they go to standard error and
    /// launcher-cli-error.json under Root.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length > 0 && args[0] == "--self-update") return SelfUpdate(args);
            if (args.Length > 0 && args[0] == "--self-test-update") return OfflineUpdateTest(args);
            if (args.Length == 3 && args[0] == "--verify-endpoint") { LoadEndpoint(args[1]); File.WriteAllText(args[2], BaseUrl.AbsoluteUri); return 0; }
            if (args.Length == 3 && args[0] == "--verify-envelope") { ReadSigned(File.ReadAllBytes(args[1])); File.WriteAllText(args[2], "verified"); return 0; }
            // Checks installed files against a local manifest file without any network access, and
            // neither applies nor records the downgrade check.
            if (args.Length == 2 && args[0] == "--verify-local") {
                Manifest = ReadSigned(File.ReadAllBytes(args[1]));
                Files = new List<Dictionary<string, object>>();
                foreach (var o in (System.Collections.IEnumerable)Manifest["files"]) Files.Add(Obj(o));
                foreach (var f in Files) if (!Match(f)) throw new Exception("integrity_failed");
                VerifyExtras();
                return 0;
            }
            // The window mode needs a valid server.json. Without one, the catch below shows the
            // error and exits with 1.
            LoadEndpoint();
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            var form = new Form { Text = "FreeStyle 2006", ClientSize = new Size(440, 335), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
            form.Controls.Add(new Label { Text = "FREESTYLE 2006", Font = new Font("Segoe UI", 18, FontStyle.Bold), Location = new Point(24, 20), AutoSize = true });
            form.Controls.Add(new Label { Text = "帳號", Location = new Point(24, 72), AutoSize = true });
            var user = new TextBox { Location = new Point(90, 68), Size = new Size(310, 24), MaxLength = 14 }; form.Controls.Add(user);
            form.Controls.Add(new Label { Text = "密碼", Location = new Point(24, 112), AutoSize = true });
            var password = new TextBox { Location = new Point(90, 108), Size = new Size(310, 24), MaxLength = 128, UseSystemPasswordChar = true }; form.Controls.Add(password);
            var status = new Label { Text = "伺服器：" + BaseUrl.Host + "\r\n登入後自動更新並驗證遊戲檔案。", Location = new Point(24, 230), Size = new Size(390, 80) }; form.Controls.Add(status);
            // Work runs on a task thread, so status text is sent to the UI thread with
            // BeginInvoke. Nothing is sent once the form is disposed.
            Action<string> show = text => { if (!form.IsDisposed) form.BeginInvoke(new Action(() => status.Text = text)); };
            var names = new[] { "登入遊戲", "註冊帳號", "下載／更新" };
            for (var i = 0; i < 3; i++)
            {
                // The index is copied on each pass so that every handler keeps its own button
                // number.
                var index = i; var button = new Button { Text = names[i], Location = new Point(24 + i * 130, 165), Size = new Size(122, 40) }; form.Controls.Add(button);
                button.Click += delegate {
                    // Field values are read on the UI thread, and all buttons are disabled, so
                    // only one operation runs at a time.
                    var u = user.Text; var p = password.Text;
                    foreach (Control c in form.Controls) if (c is Button) c.Enabled = false;
                    Task.Factory.StartNew(new Action(() => {
                        string message;
                        bool close = false;
                        try
                        {
                            if (index == 0) { close = Launch(u, p, "play", show); message = close ? "登入器正在更新並重開。" : "遊戲已啟動。"; }
                            else if (index == 1) { Post("/api/register", new { username = u, password = p }, null); message = "註冊成功，請按登入遊戲。"; }
                            else { close = Update(show); message = close ? "正在更新登入器並重開…" : "更新與檔案驗證完成。"; }
                        }
                        catch (Exception ex) { message = ex.Message; }
                        // On the UI thread, clears the password and shows the result. It closes
                        // the form if a launcher update started, and otherwise enables the buttons
                        // again.
                        if (!form.IsDisposed) form.BeginInvoke(new Action(() => { password.Clear(); status.Text = message; if (close) form.Close(); else foreach (Control c in form.Controls) if (c is Button) c.Enabled = true; }));
                    }));
                };
            }
            // When the window first appears, the update button is clicked automatically, found by
            // its text.
            form.Shown += delegate { foreach (Control c in form.Controls) if (c is Button && c.Text == "下載／更新") ((Button)c).PerformClick(); };
            Application.Run(form);
            return 0;
        }
        catch (Exception ex) { if (args.Length == 0) MessageBox.Show(ex.Message, "FreeStyle 2006", MessageBoxButtons.OK, MessageBoxIcon.Error); else { Console.Error.WriteLine(ex.Message); File.WriteAllText(Path.Combine(Root, "launcher-cli-error.json"), Json.Serialize(new { error = ex.ToString() })); } return 1; }
    }
}
