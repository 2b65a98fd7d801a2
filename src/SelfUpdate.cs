using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Ralrimex.Setup.Logic;

namespace Ralrimex.Setup
{
    // The setup program is not an MSI, so it cannot use the Windows Installer
    // major-upgrade path to deliver its own new version. Instead it checks the
    // cloud for a newer setup release on startup and hands off to it: newer
    // than this binary, signed with the release key and hash-pinned. A network
    // or signature failure just leaves the running copy in charge.
    internal static class SelfUpdate
    {
        /// <summary>
        /// Read from assembly metadata "ReleasePublicKey". It is null when the build has no such
        /// entry, and that turns the update check off.
        /// </summary>
        public static string ReleaseKey =>
            typeof(SelfUpdate).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                .OfType<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "ReleasePublicKey")?.Value;

        // Returns the path of a verified newer setup executable to hand off to,
        // or null to keep running this one.
        public static string FindNewer(string cloudBase, string ownVersion, Action<string> log)
        {
            string key = ReleaseKey;
            if (string.IsNullOrEmpty(key) || cloudBase.Length == 0) return null;
            try
            {
                var (status, body) = Http.Send("GET",
                    cloudBase + "api/releases/latest?component=setup&channel=stable", null, 5000);
                if (status != 200) return null;
                var m = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<System.Collections.Generic.Dictionary<string, object>>(body);
                // A missing field becomes "", so the checks that follow reject it instead of
                // throwing.
                string S(string k) => m.TryGetValue(k, out var v) ? Convert.ToString(v,
                    System.Globalization.CultureInfo.InvariantCulture) ?? "" : "";
                string version = S("version"), sha = S("sha256"), sig = S("signature"), url = S("url");
                // The component check keeps a release meant for another component from being
                // accepted.
                if (S("component") != "setup" || !ReleaseCheck.IsNewer(version, ownVersion)) return null;
                // The signature covers component, version and sha256, so the hash that pins the
                // download is itself signed. It is checked before anything is downloaded.
                if (!ReleaseCheck.VerifySignature(key, "setup", version, sha, sig)) { log("setup update: bad signature, ignored"); return null; }
                // A relative url is resolved against the cloud base.
                var uri = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u : new Uri(new Uri(cloudBase), url);
                // Plain http is accepted only for loopback hosts.
                if (uri.Scheme != "https" && !uri.IsLoopback) return null;
                string dir = Path.Combine(Path.GetTempPath(), "Ralrimex");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "RalrimexSetup-" + version + ".exe");
                // The declared size becomes the download cap. A missing, zero or unparsable size
                // falls back to 200 MiB.
                long declared = long.TryParse(S("sizeBytes"), out var size) ? size : 0;
                Http.Download(uri.ToString(), path, declared > 0 ? declared : 200L * 1024 * 1024);
                // The stream must be closed before File.Delete, because Windows refuses to delete
                // an open file.
                using (var fs = File.OpenRead(path))
                    if (!string.Equals(ReleaseCheck.Sha256Hex(fs), sha, StringComparison.OrdinalIgnoreCase))
                    { fs.Close(); File.Delete(path); log("setup update: hash mismatch"); return null; }
                log("setup update: " + ownVersion + " -> " + version);
                return path;
            }
            catch (Exception ex) when (ex is WebException or IOException or InvalidOperationException or ArgumentException or UriFormatException)
            {
                log("setup update check skipped: " + ex.Message);
                return null;
            }
        }
    }
}
