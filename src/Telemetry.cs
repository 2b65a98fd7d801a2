using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Ralrimex.Setup.Logic;

namespace Ralrimex.Setup
{
    // Error reporting for the setup console. Failures here leave the user at
    // the exact step they are stuck on, so they are queued locally and sent
    // to the cloud in batches. Best-effort: a failure to report must never
    // mask the real error shown to the user.
    internal static class Telemetry
    {
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralrimex");
        private static readonly string QueueFile = Path.Combine(Dir, "setup-telemetry.json");

        /// <summary>
        /// Each call queues one event and then tries to send the oldest batch.
        /// </summary>
        public static void Report(string cloudBase, string version, string level, string type, string message, string stack, string action)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var queue = File.Exists(QueueFile)
                    ? ser.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(QueueFile)) ?? new List<Dictionary<string, object>>()
                    : new List<Dictionary<string, object>>();
                queue.Add(new Dictionary<string, object>
                {
                    ["ts"] = DateTime.UtcNow.ToString("o"), ["level"] = level,
                    ["type"] = Scrub.Text(type, 200), ["message"] = Scrub.Text(message, 500), ["stack"] = Scrub.Text(stack, 4000),
                    ["context"] = new Dictionary<string, object> { ["action"] = action },
                });
                // The queue is kept to 200 events by dropping the oldest. At 205, the first 5 are
                // removed.
                if (queue.Count > 200) queue.RemoveRange(0, queue.Count - 200);

                // The oldest 50 are sent, and they are removed only on a 2xx. A failed batch is
                // retried on the next call.
                var batch = queue.Take(50).ToList();
                string body = ser.Serialize(new Dictionary<string, object>
                {
                    ["component"] = "setup", ["version"] = version, ["os"] = "Windows " + Environment.OSVersion.Version,
                    ["installId"] = InstallId(), ["events"] = batch,
                });
                // With no cloud URL the status stays 0, so the event just stays queued.
                int status = cloudBase.Length > 0 ? Http.Send("POST", cloudBase + "api/telemetry/errors", body, 5000).Status : 0;
                if (status >= 200 && status < 300) queue.RemoveRange(0, batch.Count);
                // The queue is written even after a failed send, so it carries over to later runs.
                File.WriteAllText(QueueFile, ser.Serialize(queue));
            }
            catch (Exception ex) when (ex is WebException or IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
            {
                // Never let a telemetry problem surface over the real failure
                // the user is already looking at.
            }
        }

        /// <summary>
        /// A random GUID, created once per user profile and reused after that.
        /// </summary>
        private static string InstallId()
        {
            string path = Path.Combine(Dir, "setup-install-id");
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
            string id = Guid.NewGuid().ToString();
            File.WriteAllText(path, id);
            return id;
        }
    }
}
