/*
 * Runs HubLocal, PairingFlow, SelfUpdate and Telemetry end to end against the shared StandIns
 * object, which supplies a running hub through Hub(), a cloud base URL, a working folder and HTTP
 * posts. The tests write machine-wide state: the SOFTWARE\Ralrimex\Hub registry key, the hub
 * database file and the telemetry queue. For that reason they share one xUnit collection, so they
 * never run in parallel with each other, and each test removes the key it created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Ralrimex.Setup.Logic;
using Xunit;

namespace Ralrimex.Setup.Tests
{
    [Collection("stand-ins")]
    public class StandInTests
    {
        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and arrays
        /// into ArrayList, which the telemetry test casts to.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly StandIns _s;
        /// <summary>
        /// Gathers every line the code under test passes to its log callback, so assertions can
        /// look for specific messages.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        public StandInTests(StandIns s) { _s = s; }

        // ---- existing Hub ----

        [Fact]
        public void StatusAsksTheHubCliWhenTheRegistryNamesIt()
        {
            string hubId;
            // The hub id is read while the hub runs, and the hub is disposed before Status is
            // called.
            using (_s.Hub()) hubId = HubLocal.S(HubLocal.Live(), "hubId");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ralrimex\Hub")) key.SetValue("InstallDir", AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                var status = HubLocal.Status(_log.Add);
                Assert.Equal(hubId, HubLocal.S(status, "hubId"));
                // With no running key, the answer came from the CLI named by InstallDir, not from
                // the live-hub fallback, whose result sets running.
                Assert.False(status.ContainsKey("running"));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Ralrimex\Hub"); }
        }

        [Fact]
        public void StatusGivesUpOnAHubCliThatHangs()
        {
            var dir = Path.Combine(_s.Folder, "hung");
            Directory.CreateDirectory(dir);
            var exe = Path.Combine(dir, "Ralrimex.Hub.exe");
            // An executable script named like the hub CLI sleeps for 40 seconds; Status must stop
            // waiting and log the timeout rather than block that long.
            File.WriteAllText(exe, "#!/bin/sh\nexec sleep 40\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ralrimex\Hub")) key.SetValue("InstallDir", dir);
            try
            {
                HubLocal.Status(_log.Add);
                Assert.Contains("hub status: timed out", _log);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Ralrimex\Hub"); }
        }

        [Fact]
        public void StatusFallsBackToTheDeskThenToNothing()
        {
            using (_s.Hub())
            {
                var status = HubLocal.Status(_log.Add);
                Assert.Equal(true, status["running"]);
                Assert.StartsWith("hub_", HubLocal.S(status, "hubId"));
            }
            // Once the hub database is deleted no source of status remains, so Status gives null.
            File.Delete(StandIns.HubDb);
            Assert.Null(HubLocal.Status(_log.Add));
        }

        // ---- pairing ----

        [Fact]
        public void PairingShowsACodeAndPairsOnceApproved()
        {
            using (_s.Hub())
            {
                var r = PairingFlow.Start(_s.CloudBase, null, _log.Add, () => true);
                Assert.Equal("waiting", r.Pairing.State);
                Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}$", r.Pairing.UserCode);
                // The verification link is the cloud base plus eslestir?kod= and the code in its
                // normalised form, with no dash and in upper case.
                Assert.Equal(_s.CloudBase + "eslestir?kod=" + SetupPlan.Code(r.Pairing.UserCode), r.Pairing.VerificationUriComplete);
                // Posting a branch to that link approves the code, and the next Poll sees the hub
                // paired to that branch.
                _s.Post(r.Pairing.VerificationUriComplete, "sube=" + Uri.EscapeDataString("Kadıköy"));
                var hub = HubLocal.Poll();
                Assert.Equal("paired", HubLocal.S(hub, "state"));
                Assert.Equal("Kadıköy", HubLocal.S(hub, "activatedBranch"));
            }
        }

        [Fact]
        public void ARefusedPanelCodeFallsBackToAFreshCode()
        {
            using (_s.Hub())
            {
                // The cloud does not know ZZZZ9999, so Start falls back to a fresh code and logs
                // that the panel code was invalid.
                var r = PairingFlow.Start(_s.CloudBase, "ZZZZ9999", _log.Add, () => true);
                Assert.True(r.FellBack);
                Assert.Equal("waiting", r.Pairing.State);
                Assert.NotEmpty(r.Pairing.UserCode);
                Assert.Contains(_log, l => l.Contains("Panel kodu geçersiz"));
            }
        }

        [Fact]
        public void AValidPanelCodePairs()
        {
            using (_s.Hub())
            {
                // A panel code issued by the cloud for branch Moda pairs at once, without the
                // waiting state.
                var issued = Json.Deserialize<Dictionary<string, object>>(_s.Post(_s.CloudBase + "api/pairing/panel-codes", "{\"branch\":\"Moda\"}"));
                var r = PairingFlow.Start(_s.CloudBase, (string)issued["code"], _log.Add, () => true);
                Assert.False(r.FellBack);
                Assert.Equal("paired", r.Pairing.State);
                Assert.Equal("Moda", r.Pairing.BranchName);
            }
        }

        // ---- self-update ----

        [Fact]
        public void FindNewerDownloadsAVerifiedNewerRelease()
        {
            // The cloud offers a release newer than 1.0.0 but not newer than 9.1.0; the file
            // content shows the downloaded payload was returned.
            var path = SelfUpdate.FindNewer(_s.CloudBase, "1.0.0", _log.Add);
            Assert.NotNull(path);
            Assert.Equal("yeni kurulum", File.ReadAllText(path));
            Assert.Null(SelfUpdate.FindNewer(_s.CloudBase, "9.1.0", _log.Add));
        }

        [Fact]
        public void FindNewerIgnoresAReleaseSignedWithAnotherKey()
        {
            var keyFile = Path.Combine(_s.Folder, "other.key");
            // Exporting with true includes the private key, so the cloud started from this file
            // signs with a key that FindNewer's check does not accept.
            using (var other = new RSACryptoServiceProvider(2048)) File.WriteAllText(keyFile, Convert.ToBase64String(other.ExportCspBlob(true)));
            Assert.Null(SelfUpdate.FindNewer(_s.StartCloud(keyFile), "1.0.0", _log.Add));
            Assert.Contains("setup update: bad signature, ignored", _log);
        }

        // ---- error reports ----

        private static readonly string Queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralrimex", "setup-telemetry.json");

        [Fact]
        public void TelemetryQueuesWithoutACloudThenDeliversTheBatch()
        {
            // Starting from a missing queue makes the single-entry assertion below exact.
            File.Delete(Queue);
            // An empty cloud base only queues the event, and its message carries a user path for
            // Scrub to mask.
            Telemetry.Report("", "1.0.0", "error", "Apply", @"C:\Users\ayse\AppData\Local\Temp\kasa.msi açılamadı", null, "apply:cashier");
            Assert.Single(Json.Deserialize<List<object>>(File.ReadAllText(Queue)));
            Telemetry.Report(_s.CloudBase, "1.0.0", "fatal", "IOException", "disk dolu", null, "run");
            // A report with a cloud sends the queued event together with the new one and empties
            // the queue.
            Assert.Empty(Json.Deserialize<List<object>>(File.ReadAllText(Queue)));
            var batch = Json.Deserialize<Dictionary<string, object>>(File.ReadLines(Path.Combine(_s.Folder, "data", "telemetry.jsonl")).Last());
            var events = ((System.Collections.ArrayList)batch["events"]).Cast<Dictionary<string, object>>().ToList();
            // The last delivered batch holds both events in queue order, with the user name
            // masked.
            Assert.Equal(new[] { @"C:\Users\[user]\AppData\Local\Temp\kasa.msi açılamadı", "disk dolu" }, events.Select(e => (string)e["message"]));
        }
    }
}
