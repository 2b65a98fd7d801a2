using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Ralrimex.Setup.Tests
{
    /// <summary>
    /// xUnit creates one StandIns for the whole collection before its first test and disposes it
    /// after the last.
    /// </summary>
    [CollectionDefinition("stand-ins")]
    public class StandInCollection : ICollectionFixture<StandIns> { }

    /// <summary>The cloud stand-in on a free loopback port, and the Hub stand-in (desk API on 7071) on request.</summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// This is a fixed machine-wide path, not under Folder, so it is deleted both at startup
        /// and in Dispose.
        /// </summary>
        public static readonly string HubDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Ralrimex\Hub\hub.db");
        private readonly List<Process> _processes = new List<Process>();
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ralrimex-tests-" + Guid.NewGuid().ToString("N"));
        public string CloudBase { get; }

        public StandIns()
        {
            File.Delete(HubDb);
            Directory.CreateDirectory(Path.Combine(Folder, "releases"));
            // The readiness probe in StartCloud asks for the latest setup release, so a setup file
            // is placed here first.
            File.WriteAllText(Path.Combine(Folder, "releases", "RalrimexSetup-9.1.0.exe"), "yeni kurulum");
            CloudBase = StartCloud(null);
        }

        public string StartCloud(string keyFile)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 lets the OS choose a free port, which is then released and passed
            // to the cloud.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Start("Ralrimex.Cloud.exe", $"--port {port} --releases \"{Folder}/releases\" --data \"{Folder}/data\"" + (keyFile != null ? $" --key \"{keyFile}\"" : ""));
            var cloud = "http://127.0.0.1:" + port + "/";
            // A WebException counts as not ready yet.
            Wait(() => { try { return Http.Send("GET", cloud + "api/releases/latest?component=setup", null, 1000).Status == 200; } catch (WebException) { return false; } });
            return cloud;
        }

        /// <summary>Starts `Ralrimex.Hub.exe serve` against the cloud stand-in; disposing stops it.</summary>
        public IDisposable Hub()
        {
            var hub = Start("Ralrimex.Hub.exe", "serve --cloud " + CloudBase);
            Wait(() => HubLocal.Live() != null);
            return new Stop(hub);
        }

        public string Post(string url, string body) => Http.Send("POST", url, body, 5000).Body;

        private Process Start(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), args) { UseShellExecute = false });
            _processes.Add(p);
            return p;
        }

        /// <summary>
        /// This polls at most 100 times, 100 ms apart, for about 10 seconds. It returns silently on
        /// timeout, so a later call fails instead.
        /// </summary>
        private static void Wait(Func<bool> ready)
        {
            for (var i = 0; i < 100 && !ready(); i++) Thread.Sleep(100);
        }

        private sealed class Stop : IDisposable
        {
            private readonly Process _p;
            public Stop(Process p) { _p = p; }
            /// <summary>
            /// Waiting for exit means the process is gone before the caller continues. Dispose's
            /// HasExited check then skips it.
            /// </summary>
            public void Dispose() { _p.Kill(); _p.WaitForExit(); }
        }

        public void Dispose()
        {
            // This also covers any extra clouds started through StartCloud with a key file.
            foreach (var p in _processes) if (!p.HasExited) p.Kill();
            File.Delete(HubDb);
            Directory.Delete(Folder, true);
        }
    }
}
