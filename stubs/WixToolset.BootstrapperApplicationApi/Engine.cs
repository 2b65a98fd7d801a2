// Stand-in for the WiX Burn engine and its managed bootstrapper API (not served by any registry
// here). It installs nothing: it reads the command line, keeps the variables, and calls the
// bootstrapper application's callbacks in Burn's order for the packages that
// BootstrapperApplicationData.xml lists, so that the setup program runs from its start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace WixToolset.BootstrapperApplicationApi
{
    /// <summary>
    /// ManagedBootstrapperApplication.Run builds the Engine from the process arguments, seeds
    /// WixBundleVersion and WixBundleLog, then calls OnCreate and Run. Later Detect, Plan and Apply
    /// calls invoke the application's callbacks synchronously on the calling thread. Apply acts
    /// only on the request state that Plan stored in each Package, and Requested starts as None, so
    /// Apply skips every package Plan never reached.
    /// </summary>
    public enum Display { None, Passive, Full }
    public enum LaunchAction { Install, Uninstall }
    public enum LogLevel { Standard }
    public enum RequestState { None, Absent, Present, Repair }
    public enum PackageState { Absent, Present }
    public enum CacheResolveOperation { None, Download }
    public enum ApplyRestart { None, RestartRequired }

    public interface IEngine
    {
        string GetVariableVersion(string name);
        bool ContainsVariable(string name);
        string GetVariableString(string name);
        void SetVariableString(string name, string value, bool formatted);
        void Log(LogLevel level, string message);
        void Detect();
        void Plan(LaunchAction action);
        void Apply(IntPtr hwnd);
        void Quit(int exitCode);
        void SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password);
    }

    public interface IBootstrapperCommand
    {
        Display Display { get; }
        LaunchAction Action { get; }
        string CommandLine { get; }
        CommandLineVariables ParseCommandLine();
    }

    public interface IBundleInfo
    {
        IReadOnlyCollection<string> OverridableVariables { get; }
    }

    /// <summary>The NAME=value pairs of the command line.</summary>
    public sealed class CommandLineVariables
    {
        private readonly Dictionary<string, string> _pairs;
        internal CommandLineVariables(Dictionary<string, string> pairs) { _pairs = pairs; }

        /// <summary>Sets each pair whose name the bundle lets the command line override.</summary>
        public void SetOverridableVariables(IReadOnlyCollection<string> overridable, IEngine engine)
        {
            foreach (var name in overridable)
                if (_pairs.TryGetValue(name, out var value)) engine.SetVariableString(name, value, false);
        }
    }

    public sealed class BundleInfo : IBundleInfo
    {
        internal List<Package> Packages { get; } = new List<Package>();
        public IReadOnlyCollection<string> OverridableVariables { get; private set; } = new string[0];

        public static IBundleInfo ParseBundleFromStream(Stream stream) => Parse(XDocument.Load(stream));

        internal static BundleInfo Parse(XDocument doc)
        {
            var info = new BundleInfo
            {
                OverridableVariables = doc.Root.Elements("Variable").Select(v => (string)v.Attribute("Name")).ToList(),
            };
            info.Packages.AddRange(doc.Root.Elements("Package").Select(p => new Package((string)p.Attribute("Id"), (string)p.Attribute("DownloadUrl"))));
            return info;
        }
    }

    internal sealed class Package
    {
        public Package(string id, string downloadUrl) { Id = id; DownloadUrl = downloadUrl; }
        public string Id { get; }
        public string DownloadUrl { get; set; }
        public RequestState Requested { get; set; }
    }

    public class CreateEventArgs : EventArgs
    {
        internal CreateEventArgs(IEngine engine, IBootstrapperCommand command) { Engine = engine; Command = command; }
        public IEngine Engine { get; }
        public IBootstrapperCommand Command { get; }
    }

    public class StatusEventArgs : EventArgs
    {
        public int Status { get; internal set; }
    }

    public class CancellableEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class DetectCompleteEventArgs : StatusEventArgs { }
    public class PlanCompleteEventArgs : StatusEventArgs { }
    public class CacheCompleteEventArgs : StatusEventArgs { }

    public class PlanPackageBeginEventArgs : EventArgs
    {
        public string PackageId { get; internal set; }
        public PackageState CurrentState { get; internal set; }
        public RequestState State { get; set; }
    }

    public class CacheAcquireResolvingEventArgs : EventArgs
    {
        public string PackageOrContainerId { get; internal set; }
        public string PayloadId { get; internal set; }
        public string DownloadUrl { get; internal set; }
        public bool FoundLocal { get; internal set; }
        public CacheResolveOperation Action { get; set; }
    }

    public class CachePackageBeginEventArgs : CancellableEventArgs
    {
        public string PackageId { get; internal set; }
    }

    public class CacheAcquireProgressEventArgs : CancellableEventArgs
    {
        public string PackageOrContainerId { get; internal set; }
        public int OverallPercentage { get; internal set; }
    }

    public class ExecutePackageBeginEventArgs : CancellableEventArgs
    {
        public string PackageId { get; internal set; }
    }

    public class ExecuteProgressEventArgs : CancellableEventArgs
    {
        public string PackageId { get; internal set; }
        public int OverallPercentage { get; internal set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public string PackageId { get; internal set; }
        public int ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public class ApplyCompleteEventArgs : StatusEventArgs
    {
        public ApplyRestart Restart { get; internal set; }
    }

    public abstract class BootstrapperApplication
    {
        protected internal virtual void OnCreate(CreateEventArgs args) { }
        protected internal abstract void Run();
        protected internal virtual void OnDetectComplete(DetectCompleteEventArgs args) { }
        protected internal virtual void OnPlanPackageBegin(PlanPackageBeginEventArgs args) { }
        protected internal virtual void OnPlanComplete(PlanCompleteEventArgs args) { }
        protected internal virtual void OnCacheAcquireResolving(CacheAcquireResolvingEventArgs args) { }
        protected internal virtual void OnCachePackageBegin(CachePackageBeginEventArgs args) { }
        protected internal virtual void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args) { }
        protected internal virtual void OnCacheComplete(CacheCompleteEventArgs args) { }
        protected internal virtual void OnExecutePackageBegin(ExecutePackageBeginEventArgs args) { }
        protected internal virtual void OnExecuteProgress(ExecuteProgressEventArgs args) { }
        protected internal virtual void OnError(ErrorEventArgs args) { }
        protected internal virtual void OnApplyComplete(ApplyCompleteEventArgs args) { }
    }

    public static class ManagedBootstrapperApplication
    {
        public static void Run(BootstrapperApplication application)
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToList();
            var engine = new Engine(application, new Command(args));
            engine.SetVariableString("WixBundleVersion", (Assembly.GetEntryAssembly() ?? typeof(Engine).Assembly).GetName().Version.ToString(3), false);
            engine.SetVariableString("WixBundleLog", Path.Combine(Path.GetTempPath(), "RalrimexSetup_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log"), false);
            application.OnCreate(new CreateEventArgs(engine, engine.Command));
            application.Run();
        }
    }

    internal sealed class Command : IBootstrapperCommand
    {
        private readonly List<string> _args;
        public Command(List<string> args) { _args = args; }

        private bool Has(params string[] switches) => _args.Any(a => switches.Contains(a, StringComparer.OrdinalIgnoreCase));
        public Display Display => Has("/quiet", "/q", "-quiet") ? Display.None : Has("/passive", "-passive") ? Display.Passive : Display.Full;
        public LaunchAction Action => Has("/uninstall", "-uninstall") ? LaunchAction.Uninstall : LaunchAction.Install;
        public string CommandLine => string.Join(" ", _args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));

        public CommandLineVariables ParseCommandLine()
        {
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in _args.Where(a => a.IndexOf('=') > 0))
                pairs[a.Substring(0, a.IndexOf('='))] = a.Substring(a.IndexOf('=') + 1);
            return new CommandLineVariables(pairs);
        }
    }

    internal sealed class Engine : IEngine
    {
        private const int Cancelled = unchecked((int)0x800704C7);
        private readonly BootstrapperApplication _ba;
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
        private readonly List<Package> _packages;

        public Engine(BootstrapperApplication ba, Command command)
        {
            _ba = ba;
            Command = command;
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootstrapperApplicationData.xml");
            _packages = File.Exists(data) ? BundleInfo.Parse(XDocument.Load(data)).Packages : new List<Package>();
        }

        public Command Command { get; }

        public string GetVariableVersion(string name) => GetVariableString(name);
        public bool ContainsVariable(string name) => _variables.ContainsKey(name);
        public string GetVariableString(string name) => _variables.TryGetValue(name, out var v) ? v : null;
        /// <summary>
        /// The formatted flag is ignored and the value is stored as given, unlike Burn, which
        /// records with the variable whether it is formatted.
        /// </summary>
        public void SetVariableString(string name, string value, bool formatted) => _variables[name] = value;

        public void Log(LogLevel level, string message)
        {
            if (_variables.TryGetValue("WixBundleLog", out var file))
                File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine);
        }

        /// <summary>
        /// Only OnDetectComplete is raised here, with status 0. Burn first detects each package's
        /// state and reports it through further callbacks before it completes.
        /// </summary>
        public void Detect() => _ba.OnDetectComplete(new DetectCompleteEventArgs());

        public void Plan(LaunchAction action)
        {
            foreach (var p in _packages)
            {
                // Every package is reported as currently Absent because nothing is detected. Burn
                // passes the state it actually detected.
                var args = new PlanPackageBeginEventArgs
                {
                    PackageId = p.Id, CurrentState = PackageState.Absent,
                    State = action == LaunchAction.Uninstall ? RequestState.Absent : RequestState.Present,
                };
                _ba.OnPlanPackageBegin(args);
                p.Requested = args.State;
            }
            _ba.OnPlanComplete(new PlanCompleteEventArgs());
        }

        public void Apply(IntPtr hwnd)
        {
            var requested = _packages.Where(p => p.Requested != RequestState.None).ToList();
            var status = Cache(requested.Where(p => p.Requested != RequestState.Absent)) ? Execute(requested) : Cancelled;
            _ba.OnApplyComplete(new ApplyCompleteEventArgs { Status = status, Restart = ApplyRestart.None });
        }

        private bool Cache(IEnumerable<Package> packages)
        {
            foreach (var p in packages)
            {
                _ba.OnCacheAcquireResolving(new CacheAcquireResolvingEventArgs { PackageOrContainerId = p.Id, PayloadId = p.Id, DownloadUrl = p.DownloadUrl });
                Log(LogLevel.Standard, "cache " + p.Id + " from " + p.DownloadUrl);
                var begin = new CachePackageBeginEventArgs { PackageId = p.Id };
                _ba.OnCachePackageBegin(begin);
                if (begin.Cancel || !Progress(i => new CacheAcquireProgressEventArgs { PackageOrContainerId = p.Id, OverallPercentage = i }, _ba.OnCacheAcquireProgress))
                    return false;
            }
            _ba.OnCacheComplete(new CacheCompleteEventArgs());
            return true;
        }

        private int Execute(IEnumerable<Package> packages)
        {
            foreach (var p in packages)
            {
                var begin = new ExecutePackageBeginEventArgs { PackageId = p.Id };
                _ba.OnExecutePackageBegin(begin);
                if (begin.Cancel || !Progress(i => new ExecuteProgressEventArgs { PackageId = p.Id, OverallPercentage = i }, _ba.OnExecuteProgress))
                    return Cancelled;
                Log(LogLevel.Standard, "executed " + p.Id + " (" + p.Requested + ")");
            }
            return 0;
        }

        /// <summary>Reports 0..100 in steps of ten; false once a callback cancels.</summary>
        private static bool Progress<T>(Func<int, T> make, Action<T> callback) where T : CancellableEventArgs
        {
            for (var i = 0; i <= 100; i += 10)
            {
                var args = make(i);
                callback(args);
                if (args.Cancel) return false;
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Ends the process at once. Burn's Quit instead asks the engine to stop and returns, so
        /// the application's own run loop can finish.
        /// </summary>
        public void Quit(int exitCode) => Environment.Exit(exitCode);

        public void SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password)
        {
            var p = _packages.FirstOrDefault(x => x.Id == packageOrContainerId);
            if (p != null) p.DownloadUrl = url;
        }
    }
}
