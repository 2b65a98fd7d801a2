/*
 * Acts as the WiX bootstrapper application for a bundle and passes the resulting exit code to the
 * engine's Quit. Options come from engine variables, which the command line may override. The run
 * goes either headless or through a WPF window. Each install or bundle uninstall goes through
 * DetectPlanApply, which starts one engine phase at a time and blocks until the matching
 * On…Complete callback completes that phase's TaskCompletionSource. Planning and caching callbacks
 * read the shared _options and _cancel to choose packages, redirect downloads and stop. Progress,
 * errors and pairing results reach the window's SetupModel only through Ui.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Ralrimex.Setup.Logic;
using Microsoft.Win32;
using WixToolset.BootstrapperApplicationApi;

namespace Ralrimex.Setup;

public sealed class SetupApp : BootstrapperApplication, IInstallHost
{
    private IEngine _engine = null!;
    /// <summary>
    /// Both are set in OnCreate and used by nearly every other member.
    /// </summary>
    private IBootstrapperCommand _command = null!;
    private SetupModel _model = null!;
    private Window _window = null!;
    /// <summary>
    /// There is one completion source per engine phase. DetectPlanApply replaces each one before
    /// starting its phase, and the matching completion callback sets its result.
    /// </summary>
    private TaskCompletionSource<bool> _detected = new();
    private TaskCompletionSource<bool> _planned = new();
    private TaskCompletionSource<bool> _applied = new();
    /// <summary>
    /// Holds the last plan or apply status from the engine callbacks. DetectPlanApply reads it
    /// after each wait, and RunUi uses it for the exit code; a negative value is a failure HRESULT.
    /// </summary>
    private int _status;
    /// <summary>
    /// True only while Apply runs; the window's Closing handler refuses to close during that time.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// The most recent engine error text, used by Explain and sent with failure telemetry.
    /// </summary>
    private string? _lastError;
    /// <summary>
    /// Cache and execute percentages, which ShowProgress blends 40 to 60.
    /// </summary>
    private double _cache;
    private double _execute;
    private SetupOptions _options = new();
    /// <summary>
    /// Cancel sets this on the window side, and the cache and execute callbacks copy it into their
    /// events.
    /// </summary>
    private volatile bool _cancel;
    /// <summary>
    /// Holds 0 or 1; CheckIdentity swaps it to 1 so that only one status check is in flight.
    /// </summary>
    private int _checking;

    public string Version => _engine.GetVariableVersion("WixBundleVersion");

    protected override void OnCreate(CreateEventArgs args)
    {
        base.OnCreate(args);
        _engine = args.Engine;
        _command = args.Command;
    }

    protected override void Run()
    {
        // Any exception from the chosen path is logged, reported to telemetry and turned into a
        // failing exit code, so Quit is still reached.
        var exit = 0;
        try
        {
            // Command-line overrides must reach the engine before FromVariables reads the
            // variables.
            ApplyCommandLineVariables();
            _options = FromVariables();
            // Full display runs the window through Program.OnSta; every other display level works
            // without UI.
            exit = _command.Display == Display.Full ? Program.OnSta(RunUi) : RunHeadless();
        }
        catch (Exception e)
        {
            Log("fatal: " + e);
            Telemetry.Report(SetupPlan.CloudBase(_options.CloudUrl), SafeVersion(), "fatal", e.GetType().FullName ?? "Exception", e.Message, e.StackTrace, "run");
            exit = unchecked((int)0x80004005);
        }
        _engine.Quit(exit);
    }

    private string SafeVersion()
    {
        // Falls back to 0.0.0 when the engine throws InvalidOperationException or Win32Exception,
        // so telemetry and update checks still get a version string.
        try { return Version; }
        catch (Exception e) when (e is InvalidOperationException || e is Win32Exception) { return "0.0.0"; }
    }

    private void ApplyCommandLineVariables()
    {
        // The bundle data file sits beside the application; if it is absent, no command-line
        // variable is applied.
        var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootstrapperApplicationData.xml");
        if (!File.Exists(data)) return;
        IBundleInfo info;
        using (var stream = File.OpenRead(data)) info = BundleInfo.ParseBundleFromStream(stream);
        _command.ParseCommandLine().SetOverridableVariables(info.OverridableVariables, _engine);
    }

    private void Log(string message) => _engine.Log(LogLevel.Standard, "RalrimexSetup: " + message);

    /// <summary>
    /// A missing variable and a null string both yield the fallback; for example, Var("ROLE",
    /// "cashier") gives cashier when ROLE is undefined.
    /// </summary>
    private string Var(string name, string fallback = "") =>
        _engine.ContainsVariable(name) ? _engine.GetVariableString(name) ?? fallback : fallback;

    /// <summary>
    /// Most flags stay on unless set to exactly 0, so AUTOSTART=no still enables autostart. KIOSK
    /// and ALLOWONCASHIER are on only when set to exactly 1. ROLE and IMAGEMODE are lowercased so
    /// that later comparisons match any case.
    /// </summary>
    private SetupOptions FromVariables() => new()
    {
        Role = Var("ROLE", "cashier").ToLowerInvariant(),
        CloudUrl = Var("CLOUDURL", "https://ralrimex.example/"),
        PairCode = Var("PAIRCODE", ""),
        AutoStart = Var("AUTOSTART", "1") != "0",
        DesktopIcon = Var("DESKTOPICON", "1") != "0",
        StartMenu = Var("STARTMENU", "1") != "0",
        InstallDir = Var("INSTALLDIR", ""),
        Kiosk = Var("KIOSK", "0") == "1",
        StationName = Var("STATIONNAME", ""),
        HubAddress = Var("HUB", ""),
        HubFingerprint = Var("HUBFP", ""),
        MoveCode = Var("MOVECODE", ""),
        Components = Var("COMPONENTS", ""),
        PairingAction = SetupPlan.PairingActionOf(Var("RESETPAIRING", "")),
        ImageMode = Var("IMAGEMODE", "").ToLowerInvariant(),
        ImageKey = Var("IMAGEKEY", ""),
        AllowOnCashier = Var("ALLOWONCASHIER", "") == "1",
        KasaInstalled = KasaInstalled(),
    };

    /// <summary>
    /// True when Products.Find lists a product with id kasa. If the enumeration throws
    /// DllNotFoundException or EntryPointNotFoundException, the error is logged and the answer is
    /// false.
    /// </summary>
    private bool KasaInstalled()
    {
        try { return Products.Find().Any(p => p.Id == "kasa"); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { Log("msi enumeration failed: " + e.Message); return false; }
    }

    // ---- sessiz kurulum (/quiet /role hub …) ----

    private int RunHeadless()
    {
        // Uninstall skips validation and the update check and goes straight to the engine.
        if (_command.Action == LaunchAction.Uninstall)
            return DetectPlanApply(LaunchAction.Uninstall, IntPtr.Zero);

        var invalid = SetupPlan.Validate(_options);
        // Invalid options stop the run before the engine does anything; the exit code is 87 and
        // the reason goes to the log.
        if (invalid != null) { Log("invalid options: " + invalid); return 87; }

        // Kendi sürümümüz eski — yeniyi çek, o kursun, devam etme. Birebir UI yöntemi.
        var newer = SelfUpdate.FindNewer(SetupPlan.CloudBase(_options.CloudUrl), SafeVersion(), Log);
        // Exit code 0 means the newer setup was started, and 1 means it could not be started.
        if (newer != null) return Relaunch(newer) ? 0 : 1;

        var exit = DetectPlanApply(LaunchAction.Install, IntPtr.Zero);
        // The move import runs only after a successful install, because it posts to the newly
        // installed local service. A failed import turns the exit code into 1.
        if (exit == 0 && _options.Role == "move")
        {
            var move = MoveImport();
            if (move != null) { Log("move import failed: " + move); return 1; }
        }
        return exit;
    }

    /// <summary>Detect → Plan → Apply. Pencere yoksa hwnd IntPtr.Zero.</summary>
    private int DetectPlanApply(LaunchAction action, IntPtr hwnd)
    {
        // Each completion source is replaced before its engine call, so the callback completes
        // this run's source and the wait cannot see an earlier result. These waits block the
        // calling thread, so in UI mode the method runs inside Task.Run.
        _detected = new();
        _engine.Detect();
        _detected.Task.Wait();
        // On install, the pairs from SetupPlan.Variables are written after detection and before
        // planning, so the plan sees them.
        if (action == LaunchAction.Install)
            foreach (var pair in SetupPlan.Variables(_options))
                _engine.SetVariableString(pair.Key, pair.Value, false);
        _planned = new();
        // OnPlanComplete overwrites this before completing _planned. A negative plan status skips
        // Apply and is returned unchanged.
        _status = 0;
        _engine.Plan(action);
        _planned.Task.Wait();
        if (_status < 0) return _status;
        _applied = new();
        // _applying brackets Apply so the window cannot close mid-install; the status returned is
        // the one OnApplyComplete stored.
        _applying = true;
        _engine.Apply(hwnd);
        _applied.Task.Wait();
        _applying = false;
        return _status;
    }

    private bool Relaunch(string setup)
    {
        try
        {
            // The found setup is started through the shell with this run's command line, or with
            // none when that is null.
            Process.Start(new ProcessStartInfo(setup, _command.CommandLine ?? "") { UseShellExecute = true });
            return true;
        }
        catch (Win32Exception e) { Log("relaunch failed: " + e.Message); return false; }
    }

    /// <summary>Eski Hub'dan paketi yeni Hub'a ver — yeni Hub'ın POST /move/import yolu.</summary>
    private string? MoveImport()
    {
        // Returns null on success and a user-facing message otherwise. Host and fingerprint are
        // sent as JSON null when they are blank after trimming or after SetupPlan.Fingerprint.
        var body = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object?>
        {
            ["moveCode"] = SetupPlan.Code(_options.MoveCode),
            ["host"] = _options.HubAddress.Trim().Length > 0 ? _options.HubAddress.Trim() : null,
            ["fingerprint"] = SetupPlan.Fingerprint(_options.HubFingerprint).Length > 0 ? SetupPlan.Fingerprint(_options.HubFingerprint) : null,
        });
        // Network errors are retried every 3 seconds until this deadline. Once the deadline
        // passes, the exception filter lets the WebException fall to the last catch, which returns
        // its message.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            // Ağ hatası da 90 saniye süreyle yeniden denenir: servis kurulum biter bitmez ayağa kalkıyor.
            try
            {
                var (code, resp) = Http.Send("POST", "http://127.0.0.1:7071/desk/api/move/import", body, 120000);
                // A 2xx reply counts as done unless the body, with spaces removed, contains
                // "activated":false, which returns the message asking for confirmation from Kasa.
                if (code is >= 200 and < 300)
                    return resp.Replace(" ", "").Contains("\"activated\":false")
                        ? "Hub paketi alındı ama eski Hub onay vermedi. Eski bilgisayarı kapatın, sonra Kasa'dan taşımayı onaylayın." : null;
                // Any other status returns the code together with at most the first 200 characters
                // of the body.
                return "Hub taşıma reddedildi (" + code + "): " + (resp.Length > 200 ? resp.Substring(0, 200) : resp);
            }
            catch (WebException) when (DateTime.UtcNow < deadline) { Thread.Sleep(3000); }
            catch (WebException e) { return "Yeni Hub yanıt vermedi: " + e.Message; }
        }
    }

    // ---- kabuk (arayüzlü kurulum VE kaldırma) ----

    private int RunUi()
    {
        // The application shuts down when the main window closes, so app.Run returns once the
        // window is gone.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        Theme.Apply(app.Resources, Theme.SystemIsDark());
        var uninstall = _command.Action == LaunchAction.Uninstall;

        // A blank pairing action becomes keep, and a blank image mode becomes diskless.
        _model = new SetupModel
        {
            // Tanınmayan rol → cashier.
            Role = SetupPlan.Roles.Contains(_options.Role) ? _options.Role : "cashier",
            CloudUrl = SetupPlan.CloudBase(_options.CloudUrl),
            PairCode = _options.PairCode,
            AutoStart = _options.AutoStart,
            DesktopIcon = _options.DesktopIcon,
            StartMenu = _options.StartMenu,
            LaunchAfter = _options.LaunchAfter,
            InstallDir = _options.InstallDir,
            Kiosk = _options.Kiosk,
            StationName = _options.StationName,
            HubAddress = _options.HubAddress,
            HubFingerprint = _options.HubFingerprint,
            MoveCode = _options.MoveCode,
            PairingAction = _options.PairingAction.Length > 0 ? _options.PairingAction : "keep",
            ImageMode = _options.ImageMode.Length > 0 ? _options.ImageMode : "diskless",
            ImageKey = _options.ImageKey,
            AllowOnCashier = _options.AllowOnCashier,
            KasaInstalled = _options.KasaInstalled,
            Version = SafeVersion(),
            LogFile = Var("WixBundleLog", ""),
        };
        // Uninstall mode loads the installed products and opens directly on the uninstall page.
        if (uninstall)
        {
            _model.UninstallMode = true;
            _model.Products = SafeProducts();
            _model.Page = "uninstall";
        }

        var window = new MainWindow(_model, this);
        _window = window;
        window.SourceInitialized += (_, _) =>
        { if (Theme.TryMica(window, (bool)app.Resources["IsDark"])) window.Background = System.Windows.Media.Brushes.Transparent; };
        window.Closing += (_, e) =>
        {
            // Closing is refused only while Apply runs, and the status line explains why.
            if (!_applying) return;
            e.Cancel = true;
            _model.Status = "Kurulum sürerken pencere kapatılamaz.";
        };
        // Sessiz yolda da denetlenir (RunHeadless); UI'da pencere açıldıktan sonra.
        window.Loaded += (_, _) =>
        {
            // Cloud URL and version are read on the UI thread before the background update check
            // starts.
            var cloud = _model.CloudUrl;
            var version = _model.Version;
            Task.Run(() =>
            {
                var newer = SelfUpdate.FindNewer(cloud, version, Log);
                if (newer == null) return;
                // The page check and the relaunch run on the UI thread. Outside uninstall mode, a
                // newer setup takes over only while the user is still on the intro or role page.
                // The window closes only if the newer setup actually started.
                window.Dispatcher.Invoke(() =>
                {
                    // Kaldırmada da açılır.
                    if (!_model.UninstallMode && _model.Page != "intro" && _model.Page != "role") return;
                    _model.UpdateNotice = "Yeni kurulum sürümü bulundu, o açılıyor…";
                    if (Relaunch(newer)) window.Close();
                });
            });
        };
        app.Run(window);
        // When Success is true, the exit code is 0; when it is null, the code is 1602. When
        // Success is false, a negative _status is returned as is and any other status gives 1. For
        // example, false with _status 0 gives 1.
        return _model.Success == true ? 0 : _model.Success == false ? _status >= 0 ? 1 : _status : 1602;
    }

    // ---- kaldırma ----

    private List<InstalledProduct> SafeProducts()
    {
        // Uses the same guard as KasaInstalled: a missing MSI entry point yields an empty list
        // instead of an exception.
        try { return Products.Find(); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { Log("msi enumeration failed: " + e.Message); return new List<InstalledProduct>(); }
    }

    public void Start(SetupOptions options)
    {
        // The new options replace the shared _options before the engine runs, because the plan and
        // download callbacks read them. _cancel is cleared so that an earlier cancel does not stop
        // this run.
        _options = options;
        _cancel = false;
        // The window handle is read before Task.Run, so the background work does not read the
        // window itself.
        var hwnd = new WindowInteropHelper(_window).Handle;
        Task.Run(() =>
        {
            var rc = DetectPlanApply(LaunchAction.Install, hwnd);
            string? moveError = null;
            if (rc == 0 && options.Role == "move")
            {
                // With the move role, a successful install is followed by the import, shown at 100
                // percent.
                Ui(m => m.Report(100, "Eski Hub'dan veriler alınıyor…"));
                moveError = MoveImport();
            }
            var ok = rc == 0 && moveError == null;
            // Telemetry detail prefers the move error, then the last engine error, then the return
            // code as eight hex digits; for example, rc 1 gives 0x00000001.
            if (!ok)
                Telemetry.Report(SetupPlan.CloudBase(options.CloudUrl), SafeVersion(), "error", moveError != null ? "MoveImport" : "Apply",
                    moveError ?? _lastError ?? "0x" + rc.ToString("X8", CultureInfo.InvariantCulture), null, "apply:" + options.Role);
            // Finish gets the done text on success; otherwise it gets the move error or Explain's
            // text for the return code.
            Ui(m => m.Finish(ok, ok ? SetupModel.DoneText(options) : moveError ?? Explain(rc)));
        });
    }

    public void Cancel()
    {
        // Only the flag is set here; the engine sees it at its next cache or execute callback,
        // which copies it into args.Cancel.
        _cancel = true;
        Log("cancel requested");
        Ui(m => m.Log("İptal istendi; geri alınıyor…"));
    }

    public void CheckIdentity()
    {
        // Exchange returns the old value, so a second call while a check is running returns at
        // once. The finally block reopens the guard even if the status read throws.
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        Task.Run(() =>
        {
            try
            {
                var s = HubLocal.Status(Log);
                Ui(m =>
                {
                    m.IdentityFound = s != null;
                    // No status gives the state none; otherwise the state text is lowercased.
                    m.IdentityState = s == null ? "none" : HubLocal.S(s, "state").ToLowerInvariant();
                    m.IdentityBranch = HubLocal.S(s, "activatedBranch");
                    m.IdentityHubId = HubLocal.S(s, "hubId");
                    m.IdentityLastSync = Since(HubLocal.S(s, "lastSuccessfulSync"));
                    // Running is true only when the status holds a boxed true; a missing key or
                    // any other value means not running.
                    m.IdentityRunning = s != null && s.TryGetValue("running", out var running) && running is true;
                });
            }
            finally { Interlocked.Exchange(ref _checking, 0); }
        });
    }

    private static string Since(string iso)
    {
        // Times without an offset are taken as UTC, and unparseable text gives an empty string.
        // Anything under 2 minutes, including a future time, reads az önce. For example, 95
        // minutes gives TotalHours 1.58 and so 1 sa önce, while 30 hours gives 1 gün önce.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)) return "";
        var ago = DateTimeOffset.UtcNow - at;
        if (ago.TotalMinutes < 2) return "az önce";
        if (ago.TotalHours < 1) return (int)ago.TotalMinutes + " dk önce";
        if (ago.TotalDays < 1) return (int)ago.TotalHours + " sa önce";
        return (int)ago.TotalDays + " gün önce";
    }

    // ---- eşleme ----
    private int _pairGeneration;

    public void StartPairing(string? code = null)
    {
        var generation = Interlocked.Increment(ref _pairGeneration);
        Ui(m => { m.PairState = "starting"; m.PairError = null; });
        Task.Run(() =>
        {
            // Fresh holds only while this call is the newest one and the window still shows the
            // pair page; the page is read synchronously on the dispatcher. PairingFlow.Start
            // receives it as a callback.
            bool Fresh() => generation == Volatile.Read(ref _pairGeneration) && _window is not null
                && _window.Dispatcher.Invoke(() => _model?.Page == "pair");
            try
            {
                var r = PairingFlow.Start(SetupPlan.CloudBase(_options.CloudUrl), code, Log, Fresh);
                if (r.FellBack) Ui(m => m.PairNotice = "Kasa'daki kod kullanılamadı, yeni bir kod alındı.");
                // The complete verification URL is preferred; the plain one is used when it is
                // empty.
                var verifyUrl = r.Pairing.VerificationUriComplete.Length > 0 ? r.Pairing.VerificationUriComplete : r.Pairing.VerificationUri;
                Ui(m =>
                {
                    m.PairUserCode = r.Pairing.UserCode;
                    // URL değişmediyse QR yeniden üretilmez.
                    if (verifyUrl != m.PairVerifyUrl)
                    {
                        m.PairVerifyUrl = verifyUrl;
                        m.PairQr = Qr.Of(verifyUrl);
                    }
                    m.PairBranch = r.Pairing.BranchName;
                    m.PairError = !string.IsNullOrEmpty(r.Pairing.Error) ? r.Pairing.Error : null;
                    // Paired takes precedence, then an error, then waiting once a user code
                    // exists; with none of these the state stays starting.
                    m.PairState = r.Pairing.State == "paired" ? "paired" : m.PairError != null ? "error" : m.PairUserCode.Length > 0 ? "waiting" : "starting";
                });
            }
            catch (Exception e)
            {
                Log("pairing start failed: " + e.Message);
                // A WebException gets a fixed message saying the Hub is not answering; any other
                // error shows its own message.
                Ui(m => { m.PairState = "error"; m.PairError = e is WebException ? "Hub yanıt vermiyor. Hizmetin çalıştığını kontrol edip yeniden deneyin." : e.Message; });
            }
        });
    }

    public void Uninstall(IReadOnlyList<InstalledProduct> products, bool purgeData)
    {
        var hwnd = new WindowInteropHelper(_window).Handle;
        Task.Run(() =>
        {
            string? failure = null;
            // Products are removed one at a time in list order. The loop stops at the first
            // failure, leaving later products installed.
            for (var i = 0; i < products.Count && failure == null; i++)
            {
                var product = products[i];
                // Progress is the share of products already handled; for example, with 3 products
                // it reads 0, 33.3 and 66.7 percent.
                var percent = i * 100.0 / products.Count;
                Ui(m => m.Report(percent, product.Name + " kaldırılıyor…"));
                // Sessiz, kendi günlüğüyle.
                var log = Path.Combine(Path.GetTempPath(), "RalrimexUninstall-" + product.Id + ".log");
                // Removes by product code, quietly and without restart. PURGEDATA=1 is added when
                // data should go, and a verbose log is written to a temp file named after the
                // product id.
                var args = "/x " + product.ProductCode + " /qn /norestart" + (purgeData ? " PURGEDATA=1" : "") + " /l*v \"" + log + "\"";
                Log("msiexec " + args);
                try
                {
                    // The runas verb asks for elevation for each product, and WaitForExit keeps
                    // the removals sequential.
                    using var p = Process.Start(new ProcessStartInfo("msiexec.exe", args)
                    { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })!;
                    p.WaitForExit();
                    var rc = p.ExitCode;
                    Ui(m => m.Log(product.Name + ": msiexec " + rc));
                    // Exit codes 0, 3010 and 1605 count as removed; any other code records a
                    // failure that names the log file.
                    if (rc != 0 && rc != 3010 && rc != 1605) failure = product.Name + " kaldırılamadı (msiexec " + rc + "). Ayrıntı: " + log;
                }
                catch (Win32Exception e)
                {
                    // Error code 1223 from starting msiexec gives the permission-refused message;
                    // other start errors keep their own message.
                    failure = e.NativeErrorCode == 1223 ? "Yönetici izni verilmedi; " + product.Name + " kaldırılmadı." : product.Name + " kaldırılamadı: " + e.Message;
                }
            }
            // The bundle registration is removed only when every removal succeeded and no product
            // remains, so a partial removal keeps the bundle registered. A failure at this step is
            // only logged.
            if (failure == null && SafeProducts().Count == 0)
            {
                Ui(m => m.Report(100, "Kurulum kaydı siliniyor…"));
                var u = DetectPlanApply(LaunchAction.Uninstall, hwnd);
                if (u != 0) Log("bundle unregister 0x" + u.ToString("X8", CultureInfo.InvariantCulture));
            }
            // The final text is the failure if there was one; otherwise it is a success message
            // that depends on whether data was purged.
            var text = failure ?? (purgeData
                ? "Seçtiğiniz bileşenler ve bu bilgisayardaki verileri kaldırıldı. Buluttaki şube verileri panelde duruyor."
                : "Seçtiğiniz bileşenler kaldırıldı. Yerel veriler C:\\ProgramData\\Ralrimex altında duruyor; yeniden kurunca kaldığı yerden devam eder.");
            Ui(m => m.Finish(failure == null, text));
        });
    }

    private string Explain(int hr)
    {
        // 0x800704C7 and 1602 both map to the canceled message. Any other code is shown as eight
        // hex digits, followed by the last engine error when one exists.
        if (hr is unchecked((int)0x800704C7) or 1602) return "Kurulum iptal edildi.";
        var detail = _lastError != null ? " Ayrıntı: " + _lastError : "";
        return "Bir şeyler ters gitti (0x" + hr.ToString("X8", CultureInfo.InvariantCulture) + ")." + detail + " İnternet bağlantısını kontrol edip yeniden deneyin; sorun sürerse günlük dosyasını destek ekibine gönderin.";
    }

    public void LaunchAfterInstall(string what)
    {
        try
        {
            // Unknown values do nothing, and a Win32Exception while starting a process is only
            // logged.
            switch (what)
            {
                case "kasa": Process.Start(new ProcessStartInfo(KasaExe()) { UseShellExecute = true }); break;
                case "panel": Process.Start(new ProcessStartInfo(SetupPlan.CloudBase(_options.CloudUrl) + "app") { UseShellExecute = true }); break;
                case "log": Process.Start("notepad.exe", "\"" + Var("WixBundleLog", "") + "\""); break;
                // Help falls back to the default cloud URL when none is configured.
                case "help": Process.Start(new ProcessStartInfo(SetupPlan.CloudBase(_options.CloudUrl.Length > 0 ? _options.CloudUrl : "https://ralrimex.example/") + "rehber") { UseShellExecute = true }); break;
            }
        }
        catch (Win32Exception e) { Log("launch " + what + " failed: " + e.Message); }
    }

    private static string KasaExe()
    {
        // Reads the 64-bit registry view so the lookup is not redirected to the 32-bit view. A
        // missing key or empty InstallDir falls back to ProgramW6432, or C:\Program Files, plus
        // Ralrimex\Kasa.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Ralrimex\Kasa");
        var dir = key?.GetValue("InstallDir") as string;
        if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? @"C:\Program Files", "Ralrimex", "Kasa");
        return Path.Combine(dir!, "Ralrimex.Kasa.exe");
    }

    public void Close() => _window?.Close();

    private void Ui(Action<SetupModel> a)
    {
        // Does nothing until both model and window exist, and in headless runs they never do, so
        // progress updates are dropped there.
        if (_model == null || _window == null) return;
        // BeginInvoke queues the action without waiting, so engine callbacks are not held up by
        // the UI thread.
        _window.Dispatcher.BeginInvoke(new Action(() => a(_model)));
    }

    private void ShowProgress(string status)
    {
        // For example, cache 100 and execute 50 give 40 + 30 = 70.
        var total = _cache * 0.4 + _execute * 0.6; // önbellek + kurulum payı
        Ui(m => m.Report(total, status));
    }

    // ---- olaylar ----

    protected override void OnDetectComplete(DetectCompleteEventArgs args)
    {
        base.OnDetectComplete(args);
        Log("detect complete 0x" + args.Status.ToString("X8", CultureInfo.InvariantCulture));
        // Completing _detected releases the wait in DetectPlanApply; the detect status itself is
        // only logged.
        _detected.TrySetResult(true);
    }

    protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
    {
        base.OnPlanPackageBegin(args);
        // Uninstall leaves each package's requested state untouched.
        if (_command.Action == LaunchAction.Uninstall) return;
        var wanted = SetupPlan.Components(_options);
        // Only the Hub, Kasa and Client packages map to components; any other package is set to
        // None.
        var (include, component) = args.PackageId switch
        { "Hub" => (true, "hub"), "Kasa" => (true, "kasa"), "Client" => (true, "client"), _ => (false, "") };
        var selected = include && wanted.Contains(component);
        args.State = selected ? RequestState.Present : RequestState.None;
        // Eşleme onarılacak ya da sıfırlanacaksa kurulu Hub onarılır.
        if (selected && args.PackageId == "Hub" && _options.PairingAction is "repair" or "reset" && args.CurrentState == PackageState.Present)
            args.State = RequestState.Repair;
    }

    protected override void OnPlanComplete(PlanCompleteEventArgs args)
    {
        base.OnPlanComplete(args);
        // The status is stored before the wait is released, so DetectPlanApply reads this plan's
        // result.
        _status = args.Status;
        _planned.TrySetResult(true);
    }

    protected override void OnCacheAcquireResolving(CacheAcquireResolvingEventArgs args)
    {
        base.OnCacheAcquireResolving(args);
        // Only payloads not found locally, with a URL containing /indir/, are redirected. The URL
        // built by SetupPlan.DownloadUrl from the configured cloud URL replaces the authored one,
        // and the engine is told to download it.
        if (!args.FoundLocal && !string.IsNullOrEmpty(args.DownloadUrl) && args.DownloadUrl.Contains("/indir/"))
        {
            var url = SetupPlan.DownloadUrl(_options.CloudUrl, args.DownloadUrl);
            _engine.SetDownloadSource(args.PackageOrContainerId, args.PayloadId, url, null, null);
            args.Action = CacheResolveOperation.Download;
            Log("download " + url);
        }
    }

    protected override void OnCachePackageBegin(CachePackageBeginEventArgs args)
    {
        base.OnCachePackageBegin(args);
        // Each cache and execute callback copies _cancel into args.Cancel, so a cancel takes
        // effect at the next such event.
        args.Cancel = _cancel;
        ShowProgress(Name(args.PackageId) + " indiriliyor…");
    }

    protected override void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args)
    { base.OnCacheAcquireProgress(args); args.Cancel = _cancel; _cache = args.OverallPercentage; ShowProgress(Name(args.PackageOrContainerId) + " indiriliyor…"); }

    /// <summary>
    /// Caching is marked complete so the execute phase builds on the full 40 percent share.
    /// </summary>
    protected override void OnCacheComplete(CacheCompleteEventArgs args) { base.OnCacheComplete(args); _cache = 100; }

    protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
    { base.OnExecutePackageBegin(args); args.Cancel = _cancel; ShowProgress(Name(args.PackageId) + " kuruluyor…"); }

    protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
    { base.OnExecuteProgress(args); args.Cancel = _cancel; _execute = args.OverallPercentage; ShowProgress(Name(args.PackageId) + " kuruluyor…"); }

    protected override void OnError(WixToolset.BootstrapperApplicationApi.ErrorEventArgs args)
    {
        base.OnError(args);
        // The error text is prefixed with the package's display name whenever a package id is
        // given.
        _lastError = (args.PackageId != null ? Name(args.PackageId) + ": " : "") + args.ErrorMessage;
        Log("error " + args.ErrorCode + " " + _lastError);
        // A copy goes into the closure because _lastError can change before the dispatcher runs
        // the action.
        var line = _lastError;
        Ui(m => m.Log("hata " + args.ErrorCode + ": " + line));
    }

    protected override void OnApplyComplete(ApplyCompleteEventArgs args)
    {
        base.OnApplyComplete(args);
        // The status is stored before _applied completes; a required restart is shown on the
        // status line.
        _status = args.Status;
        if (args.Restart == ApplyRestart.RestartRequired)
            Ui(m => m.Status = "Değişikliklerin tamamlanması için bilgisayarı yeniden başlatın.");
        _applied.TrySetResult(true);
    }

    private static readonly Dictionary<string, string> PackageNames = new()
    {
        ["Hub"] = "Ralrimex Hub",
        ["Kasa"] = "Ralrimex Kasa",
        ["Client"] = "Ralrimex İstemci",
    };

    /// <summary>
    /// Known package ids map to product names, other ids come back unchanged, and null becomes an
    /// empty string.
    /// </summary>
    private static string Name(string? id) => id != null && PackageNames.TryGetValue(id, out var name) ? name : id ?? "";
}
