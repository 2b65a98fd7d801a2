// Stand-in for the Ralrimex cloud, for this machine: serves on a loopback port just the calls that
// the setup program and the Hub stand-in make, from its own state. Releases come from a folder and
// are signed with the stand-in's own key pair (release-key.private / release-key.public).
//   Ralrimex.Cloud.exe [--port 7080] [--releases DIR] [--data DIR] [--key FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace Ralrimex.Cloud
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly Random Rng = new Random();
        private static string _releases, _data;
        private static RSACryptoServiceProvider _key;
        /// <summary>Device codes by user code; Branch is set once a person approves the code.</summary>
        private static readonly Dictionary<string, (string DeviceCode, string Branch)> Devices = new Dictionary<string, (string, string)>();
        /// <summary>Panel codes not yet redeemed, with their branch.</summary>
        private static readonly Dictionary<string, string> PanelCodes = new Dictionary<string, string>();

        private static int Main(string[] args)
        {
            string Arg(string name, string fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
            var home = AppDomain.CurrentDomain.BaseDirectory;
            _releases = Arg("--releases", Path.Combine(home, "releases"));
            _data = Arg("--data", Path.Combine(home, "data"));
            Directory.CreateDirectory(_data);
            _key = new RSACryptoServiceProvider();
            _key.ImportCspBlob(Convert.FromBase64String(File.ReadAllText(Arg("--key", Path.Combine(home, "release-key.private"))).Trim()));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Arg("--port", "7080") + "/");
            listener.Start();
            Console.WriteLine("cloud stand-in on " + listener.Prefixes.First());
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException or HttpListenerException)
                { Reply(ctx, 500, Error(e.Message)); }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath.Trim('/');
            var body = req.HasEntityBody ? new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd() : "";
            // Parsed on first use only: the approval page posts a form, not JSON.
            var input = new Lazy<Dictionary<string, object>>(() => Json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>());
            string S(string key) => input.Value.TryGetValue(key, out var v) ? Convert.ToString(v) ?? "" : "";

            if (req.HttpMethod == "GET" && path == "api/releases/latest") Latest(ctx, req.QueryString["component"]);
            else if (req.HttpMethod == "GET" && path.StartsWith("indir/"))
            {
                var file = Path.Combine(_releases, Path.GetFileName(path));
                if (!File.Exists(file)) { Reply(ctx, 404, Error("Dosya yok.")); return; }
                ctx.Response.ContentLength64 = new FileInfo(file).Length;
                using (var src = File.OpenRead(file)) src.CopyTo(ctx.Response.OutputStream);
                ctx.Response.Close();
            }
            else if (req.HttpMethod == "POST" && path == "api/telemetry/errors")
            {
                File.AppendAllText(Path.Combine(_data, "telemetry.jsonl"), body.Replace("\n", " ") + "\n");
                Reply(ctx, 202, "{}");
            }
            else if (req.HttpMethod == "POST" && path == "api/pairing/device")
            {
                var user = NewCode();
                Devices[user] = (Guid.NewGuid().ToString("N"), null);
                Reply(ctx, 200, Json.Serialize(new Dictionary<string, object>
                {
                    ["deviceCode"] = Devices[user].DeviceCode, ["userCode"] = user.Substring(0, 4) + "-" + user.Substring(4),
                    ["verificationUri"] = "eslestir", ["verificationUriComplete"] = "eslestir?kod=" + user,
                }));
            }
            else if (req.HttpMethod == "POST" && path == "api/pairing/device/poll")
            {
                var deviceCode = S("deviceCode");
                var device = Devices.Values.FirstOrDefault(d => d.DeviceCode == deviceCode);
                if (device.DeviceCode == null) Reply(ctx, 404, Error("Cihaz kodu bilinmiyor."));
                else Reply(ctx, 200, Json.Serialize(new { state = device.Branch == null ? "waiting" : "approved", branch = device.Branch }));
            }
            else if (path == "eslestir") Approve(ctx, Code(req.QueryString["kod"]), HttpUtility.ParseQueryString(body)["sube"]);
            else if (req.HttpMethod == "POST" && path == "api/pairing/panel-codes")
            {
                var code = NewCode();
                PanelCodes[code] = S("branch");
                Reply(ctx, 200, Json.Serialize(new { code }));
            }
            else if (req.HttpMethod == "POST" && path == "api/pairing/redeem")
            {
                var code = Code(S("code"));
                if (!PanelCodes.TryGetValue(code, out var branch)) { Reply(ctx, 404, Error("Panel kodu geçersiz ya da daha önce kullanılmış.")); return; }
                PanelCodes.Remove(code);
                Reply(ctx, 200, Json.Serialize(new { branch }));
            }
            else Reply(ctx, 404, Error("Bilinmeyen istek: " + req.HttpMethod + " /" + path));
        }

        /// <summary>The newest RalrimexSetup-&lt;version&gt;.exe in the releases folder, signed over component, version and sha256.</summary>
        private static void Latest(HttpListenerContext ctx, string component)
        {
            var newest = (Directory.Exists(_releases) ? Directory.GetFiles(_releases, "RalrimexSetup-*.exe") : new string[0])
                .Select(f => (File: f, Version: Version.TryParse(Path.GetFileNameWithoutExtension(f).Substring("RalrimexSetup-".Length), out var v) ? v : null))
                .Where(r => r.Version != null).OrderByDescending(r => r.Version).FirstOrDefault();
            if (component != "setup" || newest.File == null) { Reply(ctx, 404, Error("Sürüm yok.")); return; }
            string version = newest.Version.ToString(), sha;
            using (var sha256 = SHA256.Create())
            using (var s = File.OpenRead(newest.File)) sha = string.Concat(sha256.ComputeHash(s).Select(b => b.ToString("x2")));
            var signature = _key.SignData(Encoding.UTF8.GetBytes("setup\n" + version + "\n" + sha), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Reply(ctx, 200, Json.Serialize(new Dictionary<string, object>
            {
                ["component"] = "setup", ["channel"] = "stable", ["version"] = version, ["sha256"] = sha,
                ["sizeBytes"] = new FileInfo(newest.File).Length, ["signature"] = Convert.ToBase64String(signature),
                ["url"] = "indir/" + Path.GetFileName(newest.File),
            }));
        }

        /// <summary>The page that a person opens on the phone: names the branch and approves the code.</summary>
        private static void Approve(HttpListenerContext ctx, string code, string branch)
        {
            if (!Devices.TryGetValue(code, out var device)) { Reply(ctx, 404, "<p>Kod bulunamadı.</p>", "text/html; charset=utf-8"); return; }
            if (ctx.Request.HttpMethod != "POST" || string.IsNullOrWhiteSpace(branch))
            {
                Reply(ctx, 200, "<form method=\"post\"><p>Kod " + code + "</p><input name=\"sube\" placeholder=\"Şube adı\"><button>Onayla</button></form>", "text/html; charset=utf-8");
                return;
            }
            Devices[code] = (device.DeviceCode, branch.Trim());
            Reply(ctx, 200, "<p>Hub, " + HttpUtility.HtmlEncode(branch.Trim()) + " şubesine bağlandı.</p>", "text/html; charset=utf-8");
        }

        private static string NewCode()
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            return new string(Enumerable.Range(0, 8).Select(_ => alphabet[Rng.Next(alphabet.Length)]).ToArray());
        }

        private static string Code(string text) => new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        private static string Error(string message) => Json.Serialize(new { error = new { message } });

        private static void Reply(HttpListenerContext ctx, int status, string body, string type = "application/json; charset=utf-8")
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
