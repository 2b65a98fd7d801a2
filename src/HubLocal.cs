using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace Ralrimex.Setup
{
    // How the setup console talks to an already-installed Hub: the registry
    // says whether one exists and where; `Ralrimex.Hub.exe pairing status --json`
    // (read-only, never starts anything) says who it pairs with. The /desk
    // endpoints are the live cross-check while Hub is running.
    internal static class HubLocal
    {
        private const string Desk = "http://127.0.0.1:7071/desk/api/pairing";

        public static string InstallDir()
        {
            // The 64-bit view reads the same key whatever the process bitness.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Ralrimex\Hub");
            // Returns null when the key or the value is missing, or when the value is not a
            // string.
            return key?.GetValue("InstallDir") as string;
        }

        // null = no Hub installed. The dictionary mirrors the desk endpoints'
        // camelCase fields (state, hubId, cloudUrl, activatedBranch,
        // lastSuccessfulSync, ...) plus exists/running.
        public static Dictionary<string, object> Status(Action<string> log)
        {
            string dir = InstallDir();
            string exe = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "Ralrimex.Hub.exe");
            if (exe != null && File.Exists(exe))
            {
                try
                {
                    var psi = new ProcessStartInfo(exe, "pairing status --json") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
                    using var p = Process.Start(psi);
                    // Stdout is read in the background while waiting, so the child cannot block on a
                    // full output pipe, and a child that hangs with its output open is still killed.
                    var output = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(15000)) { p.Kill(); log("hub status: timed out"); }   // never wedge the setup console on a hung child
                    else if (p.ExitCode == 0)
                    {
                        string json = null;
                        // The last line starting with "{" wins, and any other output lines are
                        // skipped.
                        foreach (var raw in output.Result.Split('\n')) { string l = raw.Trim(); if (l.StartsWith("{", StringComparison.Ordinal)) json = l; }
                        if (json != null)
                        {
                            var dto = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                            // Only "exists": true counts as an installed Hub. Otherwise the CLI's
                            // answer means there is none.
                            return dto.TryGetValue("exists", out var ex) && ex is bool b && b ? dto : null;
                        }
                    }
                    // Reached on a non-zero exit, and also on exit 0 with no JSON line.
                    log("hub status: exit " + p.ExitCode);
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException) { log("hub status failed: " + ex.Message); }
            }
            // If the CLI gives no answer, the running desk endpoint is tried next.
            var desk = Live();
            if (desk != null) { desk["exists"] = true; desk["running"] = true; return desk; }
            // The database file alone still means a Hub is installed, but neither source could
            // report its state.
            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Ralrimex\Hub\hub.db")))
                return new Dictionary<string, object> { ["exists"] = true, ["running"] = false, ["state"] = "unknown" };
            return null;
        }

        // The /desk status payload while Hub is running (no admin password,
        // loopback only); null when it is not running.
        public static Dictionary<string, object> Live()
        {
            try
            {
                var (status, body) = Http.Send("GET", Desk, null, 3000);
                // Returns only the envelope's "data" object. A non-200 status gives null.
                return status == 200 ? Data(body) : null;
            }
            catch (Exception ex) when (ex is WebException or IOException or InvalidOperationException or ArgumentException) { return null; }
        }

        // Start a new pairing code, poll its state, or submit a code.
        public static Dictionary<string, object> StartPairing() => Post(Desk + "/start", "{}");
        public static Dictionary<string, object> Poll() => Post(Desk + "/poll", "{}");

        public static Dictionary<string, object> SubmitCode(string code)
        {
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, string> { ["code"] = code });
            return Post(Desk + "/code", json);
        }

        private static Dictionary<string, object> Post(string url, string json)
        {
            // Pairing calls get 30 s, while the status probe gets only 3 s.
            var (status, body) = Http.Send("POST", url, json, 30000);
            if (status >= 200 && status < 300) return Data(body);
            // An error envelope looks like { "error": { "message": ... } }. Without a message, the
            // generic text with the status is thrown.
            var env = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
            string message = env is not null && env.TryGetValue("error", out var err) && err is Dictionary<string, object> d && d.TryGetValue("message", out var m)
                ? m as string : null;
            throw new InvalidOperationException(message ?? "Hub " + status + " döndürdü");
        }

        private static Dictionary<string, object> Data(string body)
        {
            var env = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
            // Returns null when "data" is missing or is not an object.
            return env is not null && env.TryGetValue("data", out var d) ? d as Dictionary<string, object> : null;
        }

        /// <summary>
        /// A null map, a missing key or a null value all give "".
        /// </summary>
        public static string S(Dictionary<string, object> m, string key) =>
            m != null && m.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";
    }
}
