// Stand-in for the Ralrimex Hub (Ralrimex.Hub.exe), for this machine. It keeps its state in
// hub.db under the common application data folder's Ralrimex\Hub, and pairs through the cloud
// stand-in, whose URL is its setting.
//   Ralrimex.Hub.exe pairing status --json
//   Ralrimex.Hub.exe serve [--cloud http://127.0.0.1:7080/] [--move-code CODE]   (desk API on 127.0.0.1:7071)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Ralrimex.Hub
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Ralrimex\Hub\hub.db");
        private static Dictionary<string, object> _state;
        private static string _moveCode;

        private static int Main(string[] args)
        {
            string Arg(string name, string fallback) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
            if (args.Length >= 2 && args[0] == "pairing" && args[1] == "status")
            {
                var status = File.Exists(StateFile) ? Desk(Load()) : new Dictionary<string, object>();
                status["exists"] = File.Exists(StateFile);
                Console.WriteLine(Json.Serialize(status));
                return 0;
            }
            if (args.Length == 0 || args[0] != "serve")
            {
                Console.Error.WriteLine("usage: Ralrimex.Hub.exe pairing status --json | serve [--cloud URL] [--move-code CODE]");
                return 2;
            }
            _state = File.Exists(StateFile) ? Load() : new Dictionary<string, object>
            {
                ["hubId"] = "hub_" + Guid.NewGuid().ToString("N").Substring(0, 8), ["state"] = "unpaired", ["cloudUrl"] = "http://127.0.0.1:7080/",
            };
            _state["cloudUrl"] = Arg("--cloud", (string)_state["cloudUrl"]);
            _moveCode = Arg("--move-code", "");
            Save();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:7071/");
            listener.Start();
            Console.WriteLine("hub stand-in on http://127.0.0.1:7071/, cloud " + _state["cloudUrl"]);
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (CloudRefused e) { Reply(ctx, e.Status, Error(e.Message)); }
                catch (WebException e) { Reply(ctx, 502, Error("Buluta ulaşılamadı: " + e.Message)); }
                catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException) { Reply(ctx, 500, Error(e.Message)); }
            }
        }

        private static Dictionary<string, object> Load() => Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(StateFile));

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            File.WriteAllText(StateFile, Json.Serialize(_state));
        }

        /// <summary>The desk fields: the state without the cloud's device code.</summary>
        private static Dictionary<string, object> Desk(Dictionary<string, object> state) =>
            state.Where(p => p.Key != "deviceCode").ToDictionary(p => p.Key, p => p.Value);

        private static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath.TrimEnd('/');
            var body = req.HasEntityBody ? new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd() : "";
            var input = body.Trim().Length > 0 ? Json.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
            string S(string key) => input.TryGetValue(key, out var v) && v != null ? Convert.ToString(v) : "";

            if (req.HttpMethod == "GET" && path == "/desk/api/pairing") { }
            else if (req.HttpMethod == "POST" && path == "/desk/api/pairing/start")
            {
                var device = Cloud("api/pairing/device", new { hubId = _state["hubId"] });
                foreach (var k in new[] { "deviceCode", "userCode", "verificationUri", "verificationUriComplete" }) _state[k] = device[k];
                _state["state"] = "waiting";
                _state["error"] = null;
            }
            else if (req.HttpMethod == "POST" && path == "/desk/api/pairing/poll")
            {
                if ((string)_state["state"] == "waiting")
                {
                    var answer = Cloud("api/pairing/device/poll", new { deviceCode = _state["deviceCode"] });
                    if ((string)answer["state"] == "approved") Paired((string)answer["branch"]);
                }
            }
            else if (req.HttpMethod == "POST" && path == "/desk/api/pairing/code")
                Paired((string)Cloud("api/pairing/redeem", new { code = S("code"), hubId = _state["hubId"] })["branch"]);
            else if (req.HttpMethod == "POST" && path == "/desk/api/move/import")
            {
                if (_moveCode.Length == 0 || S("moveCode") != _moveCode) { Reply(ctx, 403, Error("Taşıma kodu geçersiz.")); return; }
                Reply(ctx, 200, Json.Serialize(new { data = new { activated = S("host").Length > 0 } }));
                return;
            }
            else { Reply(ctx, 404, Error("Bilinmeyen istek: " + req.HttpMethod + " " + path)); return; }
            Save();
            Reply(ctx, 200, Json.Serialize(new { data = Desk(_state) }));
        }

        private static void Paired(string branch)
        {
            foreach (var k in new[] { "deviceCode", "userCode", "verificationUri", "verificationUriComplete", "error" }) _state.Remove(k);
            _state["state"] = "paired";
            _state["activatedBranch"] = branch;
            _state["lastSuccessfulSync"] = DateTime.UtcNow.ToString("o");
        }

        private sealed class CloudRefused : Exception
        {
            public CloudRefused(int status, string message) : base(message) { Status = status; }
            public int Status { get; }
        }

        /// <summary>Posts to the cloud; a refusal comes back as CloudRefused with the cloud's message.</summary>
        private static Dictionary<string, object> Cloud(string path, object body)
        {
            using var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            try { return Json.Deserialize<Dictionary<string, object>>(client.UploadString((string)_state["cloudUrl"] + path, Json.Serialize(body))); }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                using var reader = new StreamReader(r.GetResponseStream());
                var error = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                var message = error != null && error.TryGetValue("error", out var x) && x is Dictionary<string, object> d ? d["message"] as string : null;
                throw new CloudRefused(422, message ?? "Bulut " + (int)r.StatusCode + " döndürdü.");
            }
        }

        private static string Error(string message) => Json.Serialize(new { error = new { message } });

        private static void Reply(HttpListenerContext ctx, int status, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
