// Stand-in for the publisher's signing and HTTPS server, which can't be had here. It signs with the
// stand-in publisher's key (the launcher's PublicKey is its public half), writes a release folder's
// signed manifest.json and server.json, and serves that folder to the launcher over HTTPS.
//   Publisher.exe sign PAYLOAD ENVELOPE
//   Publisher.exe release DIR SEQUENCE NAME PORT [PFX PASSWORD]    (with a certificate it serves DIR)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Publisher
{
    private const string PrivateKey = "<RSAKeyValue><Modulus>qUKwU4AmRphSU6dmq8ZbFYw5IiNLnERvHNIQRjYva6jOxt4UW2XI25RVoOUhsQoeFr5X1kLWzUmMBNqgCuEqgbPSesdS8Gp49hUtkJTqSGu2oaAAr+/SUOVrvuncgkno5zNcYTNtpKxd3jBsum4sBFhfsI+n+0dmHtSCGARVTVSMFLGE1MEKMpeEVaXUK2OonwDtmziwYPz5T5ftBZtXCa+0pTRlTIieC4d+j/TM3H0Ks256Nf7XMVKsP4TQfWeCx/k3MWm/igQujSDUy/kfrgmVc4jR+ZObna+bX7orxhYgdTrgUJaJkE1bSKvWR0Q5ngzGnAaSWLau4AaXu7Q00qAnwXxfiyesXrKYobhk5NI5xRwyvGhArzUww0CX4g6ABkq1dD8c4JFdRR/4qfU9iOSicr2/VDUC6v6qu/xM8CnRbi5mqNjR4nsfezxmcVKorWSZNLaLjglCUjVs9/ugzODBjwhsvmHXXyQkQ/v9W1qziNCIUfzVe6bAwckBgtYD</Modulus><Exponent>AQAB</Exponent><P>6oRhMmZTb0ckGLb4qFnngPMppkNkM1/ztTy1a7SOpVSYU8i002RIhGAM1rJocoPHpRPoSXQfpk1oZCHXVkqTxT4UrVWFu8v4vyj87T+Kz7oR711ZGhBDh33pZgTb2ui3YWdViolAq1y4SFRuiSxIvSqYREYZ9reM1A+fHc47dy4sTWsRmtuJiXxrZf1pBswdpycGG3uc4NTm5p/jzqV+TWW421RIcHVdK4/2qXBOln/oclQ42MYcL+RGLOi8FAyT</P><Q>uMP82SaOr3r9h643JrDrNux3rtYu0LyFW4aTFwQkIpj3LLSx6Q38BQGLw+s5n9wPtaUOb8wZDBbqwFtgmk4c3xBla1n2b+70KM5rlvO4X/0tihnfUZ7EEDfqfuIF1Q+NNZvwEWy/EaUn5SRg7cXNblz94IwwLH55XbIi90x6rnlPvYvKGAYlOBcw8UG8GV0Q29z/4pUB3v/Dkqp8V8oXerVqaAah/HGL7JjkyaWpXQC5e+FOB43oAd+UBhG+lmbR</Q><DP>cUU7RQKTbf3oe190vqud23SXO0z1irLfnTwTTFBLTaOMZ3tbi3a2Z+mUieZl+FmaBiuVWFUULFjbAPIvdehTc0NG7WmPTGN6Y6pCb7zvKOHwY7KspKASXdD8+F+EaTlZyVwFvwIIEDyabaUKNosDHwsBvIg3ZijFhm99JQJFSo0srL/4ItnClntXzE0Xe0b/U4rPslqELTvnwqCbgWYBmRR2sskEq/yj4bSJKNGrw5lIBmCTjHAzkRYqpupKXUyt</DP><DQ>bt1KrpGwNCM8VVl3xkOKH56sAcCKvr0f19dcEwdtF0Vpqu2RgyHdArP2xUwze3R0CK5Nh0+UB+kIWvt5b51HPaF8+Xk1odxjrMiPTjhXfWFRHfiAQ11cj869afz9Oubl+DDlT89Mpq3OznORpZp2ta4et8nmbgxFjq8AxBqj0mUAL9/dF6U4V/uyZlDnKODq6MIm2DJIuSIGm86oZZThmcOZYWn5cJxBNWpYfZZllWSF54s9YtMHT3h0PWAQV/bB</DQ><InverseQ>Nx7ZOkCaoSDh99TIjnmWpQmUKPCQ9on9h+OZ9HUcHjR/fnEQffCtn4Q0PKjJoud9VNy/EAntfcSapfy0lgKLYp+/EJYM0S1oJ1b7YCbRbVAbdXLsVIwf7xLNxyX5KEx3G0bl9nVYRsMIudygWNDH/D4mtrAOAS9SVlS19fDFTxmNkL9UKioMcSeQhkMq/Ki710nYfoGBNg0uYNUBlGTtiz/NnHJXY6a83/N6QqZgeLy8yMLbGGXMlWigVm1thNZd</InverseQ><D>e6nXvgog7O8ZJzllUBdKMQIUNBbphTCSpdHsRgAMwXHCMZXL9cL170f/D+CYrwqfVSqYbljDK5WSkXFSAODl94F0RHQg6ro/yjtK4RmL2oGoG4oVNnXXiXc1M3UVwLNTUKg71GCIuQmeQ1nJ9qPL0RjoQM2Ug4h02g2VRwrTb/5Xoj7Yt8CaPMBq1VClJVZYumMpNoFCjHoHhNmROMl33AHdz93qLPKb1fyWwYKvsmBBUztiWtToUIcAhh/5W8YlmrMC1CD8PQMzAjtOneVVoXyheSL6MslqGuAG4qXSyo7E6asNiui87gOOZzDFf+dky6AOgLc+hMAjeW8y5+gguN7ALFYVwYBomszEqKy+Jd2iBWZx5EyPo9VP+rw823dW0US2OKWifnq1gHSHK1ggiJwVA1EGfFewOX6A1Hx5eVekHytTgcWgisfbDo5YDH5rXU7V/9VWoInYb4m8AdV5r3Da6JvKXNGeCYpKdyW3yVqQBg8+DNa0onD+1lOaPbpB</D></RSAKeyValue>";
    // Settings: the game server that /api/launch hands to the game client, on this machine.
    private const string GameServer = "127.0.0.1";
    private const int LoginPort = 7000;
    private static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4194304 };
    private static string Dir, Release, FilesJson;
    private static byte[] ManifestEnvelope;
    // username -> password and account id; access token -> username; challenge -> access token.
    private static Dictionary<string, Tuple<string, int>> Accounts = new Dictionary<string, Tuple<string, int>>();
    private static Dictionary<string, string> Tokens = new Dictionary<string, string>(), Challenges = new Dictionary<string, string>();

    private static byte[] Sign(byte[] payload)
    {
        using (var rsa = new RSACryptoServiceProvider())
        using (var sha = SHA256.Create())
        {
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(PrivateKey);
            var signature = rsa.SignHash(sha.ComputeHash(payload), CryptoConfig.MapNameToOID("SHA256"));
            return Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } }));
        }
    }
    private static byte[] SignObject(object o) { return Sign(Encoding.UTF8.GetBytes(Json.Serialize(o))); }
    private static Dictionary<string, object> Entry(string file)
    {
        using (var stream = File.OpenRead(file))
        using (var sha = SHA256.Create()) return new Dictionary<string, object> { { "size", stream.Length }, { "sha256", BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() } };
    }
    private static int Main(string[] a)
    {
        if (a[0] == "sign") { File.WriteAllBytes(a[2], Sign(File.ReadAllBytes(a[1]))); return 0; }
        Dir = Path.GetFullPath(a[1]); Release = a[3];
        var client = Path.Combine(Dir, "client");
        var files = new List<Dictionary<string, object>>();
        foreach (var file in Directory.GetFiles(client, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var row = new Dictionary<string, object> { { "path", "client/" + file.Substring(client.Length + 1).Replace(Path.DirectorySeparatorChar, '/') } };
            foreach (var pair in Entry(file)) row.Add(pair.Key, pair.Value);
            files.Add(row);
        }
        var manifest = new Dictionary<string, object> { { "schema", 1 }, { "sequence", long.Parse(a[2]) }, { "release", Release }, { "files", files } };
        var launcher = Path.Combine(Dir, "FreeStyle2006.exe");
        if (File.Exists(launcher)) manifest["launcher"] = Entry(launcher);
        FilesJson = Json.Serialize(files);
        File.WriteAllBytes(Path.Combine(Dir, "manifest.json"), ManifestEnvelope = SignObject(manifest));
        File.WriteAllBytes(Path.Combine(Dir, "server.json"), SignObject(new { purpose = "fs2006-endpoint", public_url = "https://localhost:" + int.Parse(a[4]) + "/" }));
        if (a.Length < 7) return 0;
        var cert = new X509Certificate2(a[5], a[6]);
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(a[4])); listener.Start();
        Console.WriteLine("serving " + Dir);
        while (true) { var connection = listener.AcceptTcpClient(); new Thread(() => Serve(connection, cert)).Start(); }
    }
    private static void Serve(TcpClient connection, X509Certificate2 cert)
    {
        try
        {
            using (connection)
            using (var ssl = new SslStream(connection.GetStream()))
            {
                ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                var head = new List<byte>();
                while (head.Count < 4 || Encoding.ASCII.GetString(head.ToArray(), head.Count - 4, 4) != "\r\n\r\n") { var b = ssl.ReadByte(); if (b < 0) return; head.Add((byte)b); }
                var lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var request = lines[0].Split(' ');
                var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                string value;
                if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) Write(ssl, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                var body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
                for (int read = 0, n; read < body.Length; read += n) if ((n = ssl.Read(body, read, body.Length - read)) <= 0) return;
                var token = headers.TryGetValue("Authorization", out value) && value.StartsWith("Bearer ") ? value.Substring(7) : "";
                int status = 200; byte[] reply;
                lock (Accounts) reply = Handle(request[0], request[1], token, Encoding.UTF8.GetString(body), ref status);
                Console.WriteLine(request[0] + " " + request[1] + " " + status);
                Write(ssl, Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Type: " + (request[1].StartsWith("/api/") ? "application/json" : "application/octet-stream") + "\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n"));
                Write(ssl, reply);
            }
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
    }
    private static void Write(Stream stream, byte[] bytes) { stream.Write(bytes, 0, bytes.Length); stream.Flush(); }
    private static byte[] Reply(object o) { return Encoding.UTF8.GetBytes(Json.Serialize(o)); }
    private static byte[] Handle(string method, string path, string token, string body, ref int status)
    {
        var refused = Reply(new { ok = false });
        if (method == "GET")
        {
            if (path == "/api/manifest") return ManifestEnvelope;
            string file = null;
            if (path.StartsWith("/files/")) file = Path.GetFullPath(Path.Combine(Dir, Uri.UnescapeDataString(path.Substring("/files/".Length))));
            if (path == "/downloads/FreeStyle2006.exe") file = Path.Combine(Dir, "FreeStyle2006.exe");
            if (file != null && file.StartsWith(Dir + Path.DirectorySeparatorChar) && File.Exists(file)) return File.ReadAllBytes(file);
            status = 404; return refused;
        }
        var o = body.Length > 0 ? Json.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
        Func<string, string> s = k => o.ContainsKey(k) ? Convert.ToString(o[k]) : "";
        string user, owner; Tuple<string, int> account;
        if (path == "/api/register")
        {
            if (!Regex.IsMatch(s("username"), "^[a-z][a-z0-9_]{3,13}$") || s("password").Length == 0 || Accounts.ContainsKey(s("username"))) return refused;
            Accounts[s("username")] = Tuple.Create(s("password"), Accounts.Count + 1);
            return Reply(new { ok = true });
        }
        if (path == "/api/login")
        {
            if (!Accounts.TryGetValue(s("username"), out account) || account.Item1 != s("password")) { status = 401; return refused; }
            var access = Guid.NewGuid().ToString("N"); Tokens[access] = s("username");
            return Reply(new { ok = true, access_token = access });
        }
        if (!Tokens.TryGetValue(token, out user)) { status = 401; return refused; }
        if (path == "/api/challenge")
        {
            var challenge = Guid.NewGuid().ToString("N"); Challenges[challenge] = token;
            return Reply(new { ok = true, challenge = challenge });
        }
        if (path == "/api/launch")
        {
            // A challenge is used once, by the token it was given to, for the current release and files.
            if (!Challenges.TryGetValue(s("challenge"), out owner) || owner != token) return refused;
            Challenges.Remove(s("challenge"));
            if (s("release") != Release || !o.ContainsKey("files") || Json.Serialize(o["files"]) != FilesJson) return refused;
            return Reply(new { ok = true, server = GameServer, login_port = LoginPort, launcher_key = Guid.NewGuid().ToString(), username = user, account_id = Accounts[user].Item2 });
        }
        status = 404; return refused;
    }
}
