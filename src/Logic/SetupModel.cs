using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Ralrimex.Setup.Logic
{
    // The wizard's state. MainWindow binds to it and reruns Refresh on every change.
    public sealed class SetupModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // ---- gezinme ----
        private string _page = "intro", _error;
        private int _slide, _tipIndex;
        public string Page { get => _page; set => Set(ref _page, value); }
        public int Slide { get => _slide; set => Set(ref _slide, value); }
        public int TipIndex { get => _tipIndex; set => Set(ref _tipIndex, value); }
        public string Error { get => _error; set => Set(ref _error, value); }

        // ---- seçenekler ----
        private string _role = "cashier", _cloudUrl = "", _pairCode = "", _installDir = "", _stationName = "", _hubAddress = "",
            _hubFingerprint = "", _moveCode = "", _pairingAction = "keep", _imageMode = "diskless", _imageKey = "", _confirmText = "",
            _stations = "";
        private bool _autoStart = true, _desktopIcon = true, _startMenu = true, _launchAfter = true, _kiosk, _allowOnCashier,
            _kasaInstalled, _alwaysOn;
        public string Role { get => _role; set => Set(ref _role, value); }
        public string CloudUrl { get => _cloudUrl; set => Set(ref _cloudUrl, value); }
        public string PairCode { get => _pairCode; set => Set(ref _pairCode, value); }
        public bool AutoStart { get => _autoStart; set => Set(ref _autoStart, value); }
        public bool DesktopIcon { get => _desktopIcon; set => Set(ref _desktopIcon, value); }
        public bool StartMenu { get => _startMenu; set => Set(ref _startMenu, value); }
        public bool LaunchAfter { get => _launchAfter; set => Set(ref _launchAfter, value); }
        public string InstallDir { get => _installDir; set => Set(ref _installDir, value); }
        public bool Kiosk { get => _kiosk; set => Set(ref _kiosk, value); }
        public string StationName { get => _stationName; set => Set(ref _stationName, value); }
        public string HubAddress { get => _hubAddress; set => Set(ref _hubAddress, value); }
        public string HubFingerprint { get => _hubFingerprint; set => Set(ref _hubFingerprint, value); }
        public string MoveCode { get => _moveCode; set => Set(ref _moveCode, value); }
        public string PairingAction { get => _pairingAction; set => Set(ref _pairingAction, value); }
        public string ConfirmText { get => _confirmText; set => Set(ref _confirmText, value); }
        public string ImageMode { get => _imageMode; set => Set(ref _imageMode, value); }
        public string ImageKey { get => _imageKey; set => Set(ref _imageKey, value); }
        public bool AllowOnCashier { get => _allowOnCashier; set => Set(ref _allowOnCashier, value); }
        public bool KasaInstalled { get => _kasaInstalled; set => Set(ref _kasaInstalled, value); }
        public string Stations { get => _stations; set => Set(ref _stations, value); }
        public bool AlwaysOn { get => _alwaysOn; set => Set(ref _alwaysOn, value); }

        public SetupOptions Options => new SetupOptions
        {
            Role = Role, CloudUrl = CloudUrl, PairCode = PairCode, AutoStart = AutoStart, DesktopIcon = DesktopIcon,
            StartMenu = StartMenu, LaunchAfter = LaunchAfter, InstallDir = InstallDir, Kiosk = Kiosk, StationName = StationName,
            HubAddress = HubAddress, HubFingerprint = HubFingerprint, MoveCode = MoveCode, PairingAction = PairingAction,
            ImageMode = ImageMode, ImageKey = ImageKey, AllowOnCashier = AllowOnCashier, KasaInstalled = KasaInstalled,
            ConfirmText = ConfirmText, IdentityBranch = IdentityBranch,
        };

        public bool IsHub => SetupPlan.Components(Options).Contains("hub");
        public bool IsKasa => SetupPlan.Components(Options).Contains("kasa");

        // ---- bulunan Hub ----
        private bool _identityFound, _identityRunning;
        private string _identityState = "", _identityBranch = "", _identityHubId = "", _identityLastSync = "";
        public bool IdentityFound { get => _identityFound; set => Set(ref _identityFound, value); }
        public string IdentityState { get => _identityState; set => Set(ref _identityState, value); }
        public string IdentityBranch { get => _identityBranch; set => Set(ref _identityBranch, value); }
        public string IdentityHubId { get => _identityHubId; set => Set(ref _identityHubId, value); }
        public string IdentityLastSync { get => _identityLastSync; set => Set(ref _identityLastSync, value); }
        public bool IdentityRunning { get => _identityRunning; set => Set(ref _identityRunning, value); }

        // ---- kaldırma ----
        private bool _uninstallMode, _purgeData;
        private List<InstalledProduct> _products = new List<InstalledProduct>();
        public bool UninstallMode { get => _uninstallMode; set => Set(ref _uninstallMode, value); }
        public List<InstalledProduct> Products { get => _products; set => Set(ref _products, value); }
        public bool HasProducts => Products.Count > 0;
        public bool PurgeData { get => _purgeData; set => Set(ref _purgeData, value); }

        // ---- ilerleme ve sonuç ----
        private double _progress;
        private string _status = "", _logText = "", _resultText = "", _version = "", _logFile = "", _updateNotice = "";
        private bool _showDetails;
        private bool? _success;
        public double Progress { get => _progress; set => Set(ref _progress, value); }
        public string Status { get => _status; set => Set(ref _status, value); }
        public string LogText { get => _logText; set => Set(ref _logText, value); }
        public bool ShowDetails { get => _showDetails; set => Set(ref _showDetails, value); }
        /// <summary>null while nothing has finished.</summary>
        public bool? Success { get => _success; set => Set(ref _success, value); }
        public string ResultText { get => _resultText; set => Set(ref _resultText, value); }
        public string Version { get => _version; set => Set(ref _version, value); }
        public string LogFile { get => _logFile; set => Set(ref _logFile, value); }
        public string UpdateNotice { get => _updateNotice; set => Set(ref _updateNotice, value); }

        public void Report(double percent, string status)
        {
            Progress = percent;
            if (status == Status) return;
            Status = status;
            Log(status);
        }

        public void Log(string line) => LogText = LogText.Length == 0 ? line : LogText + "\n" + line;

        /// <summary>A successful install that put a Hub on goes on to pairing; a moved Hub brings its pairing along.</summary>
        public void Finish(bool ok, string text)
        {
            Success = ok;
            ResultText = text;
            Page = ok && Pairs ? "pair" : "finish";
        }

        private bool Pairs => !UninstallMode && Role != "move" && IsHub;

        // ---- eşleme ----
        private string _pairState = "", _pairUserCode = "", _pairVerifyUrl = "", _pairBranch = "", _pairError, _pairNotice = "", _pairEntry = "";
        private object _pairQr;
        private bool _pairByCode;
        public string PairState { get => _pairState; set => Set(ref _pairState, value); }
        public string PairUserCode { get => _pairUserCode; set => Set(ref _pairUserCode, value); }
        public string PairVerifyUrl { get => _pairVerifyUrl; set => Set(ref _pairVerifyUrl, value); }
        /// <summary>Qr.Of's geometry.</summary>
        public object PairQr { get => _pairQr; set => Set(ref _pairQr, value); }
        public string PairBranch { get => _pairBranch; set => Set(ref _pairBranch, value); }
        public string PairError { get => _pairError; set => Set(ref _pairError, value); }
        public string PairNotice { get => _pairNotice; set => Set(ref _pairNotice, value); }
        public bool PairByCode { get => _pairByCode; set => Set(ref _pairByCode, value); }
        public string PairEntry { get => _pairEntry; set => Set(ref _pairEntry, value); }

        // ---- adımlar ----
        /// <summary>Each step with the pages that show it.</summary>
        private static readonly (string Title, string[] Pages)[] InstallSteps =
        {
            ("Hoş geldiniz", new[] { "intro" }), ("Görev", new[] { "role" }),
            ("Ayarlar", new[] { "existing", "basic", "image", "advanced" }), ("Kurulum", new[] { "progress" }),
            ("Eşleme", new[] { "pair" }), ("Bitti", new[] { "finish" }),
        };
        private static readonly (string Title, string[] Pages)[] UninstallSteps =
        {
            ("Bileşenler", new[] { "uninstall" }), ("Kaldırma", new[] { "progress" }), ("Bitti", new[] { "finish" }),
        };

        private (string Title, string[] Pages)[] Steps =>
            UninstallMode ? UninstallSteps : InstallSteps.Where(s => s.Title != "Eşleme" || Pairs).ToArray();

        public string[] StepTitles => Steps.Select(s => s.Title).ToArray();
        public int StepIndex => Array.FindIndex(Steps, s => s.Pages.Contains(Page));
        /// <summary>The work step when the work failed, else -1.</summary>
        public int FailedStep => Success == false ? Array.FindIndex(Steps, s => s.Pages.Contains("progress")) : -1;

        public static readonly string[] Tips =
        {
            "Hub şubenin beynidir: internet kesilse bile masalar, oturumlar ve kasa çalışmaya devam eder.",
            "İstasyon bilgisayarlarına İstemci'yi kurun; Hub'ı ağda kendileri bulurlar.",
            "Panelden şubenizi telefondan da izleyebilir, fiyatları oradan değiştirebilirsiniz.",
            "Güncellemeler imzalı gelir ve gece kurulur; bir sorun olursa önceki sürüme döner.",
        };

        public static string DoneText(SetupOptions options)
        {
            switch (options.Role)
            {
                case "cashier": return "Hub ve Kasa bu bilgisayara kuruldu. Kasa'yı açıp ilk oturumu başlatabilirsiniz.";
                case "hub": return "Ralrimex Hub kuruldu ve arka planda çalışıyor. Kasa ve istasyonlar onu ağda bulur.";
                case "client": return "Ralrimex İstemci kuruldu. Bilgisayar Hub'a bağlanınca masalar arasında görünür.";
                case "image": return "Ralrimex İstemci imaja kuruldu. İmajı kaydedip istasyonları yeniden başlatın.";
                case "move": return "Hub bu bilgisayara taşındı; eşlemesi ve verileri yanında geldi.";
                default: return "Kurulum tamamlandı.";
            }
        }
    }
}
