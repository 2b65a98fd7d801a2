/*
 * Runs a page-based setup wizard in which the click handlers only change properties on the shared
 * SetupModel, and every PropertyChanged on that model calls Refresh, which redraws the step list,
 * intro slide, tip, result buttons, timers and log scroll from the model's current state. Refresh
 * compares against the cached fields _lastPage, _lastTip, _logLength and _launched so that
 * one-time effects (page animation, starting pairing, celebration, auto-launch) fire only when the
 * relevant value actually changes. All real work, such as installing, uninstalling, pairing,
 * identity checks, launching and cancelling, is handed to the IInstallHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ralrimex.Setup.Logic;

namespace Ralrimex.Setup
{
    public partial class MainWindow : Window
    {
        private readonly SetupModel _model;
        private readonly IInstallHost _host;
        /// <summary>
        /// Advances the rotating tip every 6 seconds; Refresh runs it only while the page is
        /// "progress".
        /// </summary>
        private readonly DispatcherTimer _tips = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        /// <summary>
        /// Re-runs the host identity check every 5 seconds; Refresh runs it only while the page is
        /// "existing".
        /// </summary>
        private readonly DispatcherTimer _identity = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Null until the first Refresh, which records the starting page without animating it or
        /// starting pairing.
        /// </summary>
        private string _lastPage;
        /// <summary>
        /// Starts at -1 so the first Refresh always fills the tip text and dots, because any tip
        /// index from a non-negative TipIndex differs from -1.
        /// </summary>
        private int _lastTip = -1;
        /// <summary>
        /// Only the log length is tracked, so a change that keeps the length the same does not
        /// trigger a scroll.
        /// </summary>
        private int _logLength;
        /// <summary>
        /// Set once the automatic Kasa launch has been queued, so later refreshes on the finish
        /// page do not launch it again.
        /// </summary>
        private bool _launched;

        public MainWindow(SetupModel model, IInstallHost host)
        {
            _model = model; _host = host;
            InitializeComponent();
            DataContext = model;

            // Every model property change rebuilds the whole view; the change guards inside
            // Refresh keep repeated calls cheap and side-effect free.
            model.PropertyChanged += delegate { Refresh(); };
            _tips.Tick += delegate { NextTip(); };
            _identity.Tick += delegate { _host.CheckIdentity(); };
            Loaded += delegate
            {
                // In uninstall mode no identity check runs on load.
                if (!_model.UninstallMode) _host.CheckIdentity();
                Celebrate(LitSquare);
            };
            PreviewKeyDown += OnKey;
            // Fills every control once before any property has changed.
            Refresh();
        }

        public SetupModel Model { get { return _model; } }

        private void NextTip()
        {
            // With animations off the index is bumped immediately; otherwise it is bumped only
            // after the 200 ms fade-out completes, so the text changes while it is invisible and
            // then fades back in over 320 ms.
            if (!Theme.Animations) { _model.TipIndex++; return; }
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
            fade.Completed += (_, _) =>
            {
                _model.TipIndex++;
                TipText.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(320))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            };
            TipText.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Exactly three slides, matching the three dots Dot0 to Dot2; OnNext uses Slides.Length to
        /// decide when the intro moves on to the role page.
        /// </summary>
        private static readonly (string Icon, string Title, string Text)[] Slides =
        {
            ("Icon.LayoutGrid", "Kafenizin tamamı tek ekranda",
             "Masalar, oturumlar, siparişler ve kasa Ralrimex'de bir arada. İnternet kesilse bile Hub şubede çalışmaya devam eder."),
            ("Icon.Rocket", "Kurulum birkaç dakika",
             "Bu bilgisayarın görevini seçin, gerekenleri biz indirip kuralım. Hub kurulunca telefonla QR okutup şubenize bağlarsınız."),
            ("Icon.ShieldCheck", "Güncellemeler kendiliğinden",
             "Yeni sürümler imzalı gelir ve gece kurulur. Bir sorun olursa önceki sürüme otomatik döner.")
        };

        private void Refresh()
        {
            // Steps.
            string[] titles = _model.StepTitles;
            // A negative FailedStep means no step has failed.
            int step = _model.StepIndex, failed = _model.FailedStep;
            bool allDone = _model.Page == "finish" && _model.Success == true;
            Steps.ItemsSource = titles.Select((t, i) =>
            {
                string state;
                if (allDone) state = "done";
                else if (i == failed) state = "failed";
                else if (i == step && failed < 0) state = "current";
                else state = (i < step && (failed < 0 || i < failed)) ? "done" : "todo";
                return new { Title = t, State = state, Pulse = state == "current" && Theme.Animations };
            }).ToList();

            // Slides.
            var slide = Slides[Math.Max(0, Math.Min(Slides.Length - 1, _model.Slide))];
            SlideIcon.Data = (Geometry)FindResource(slide.Icon);
            SlideTitle.Text = slide.Title;
            SlideText.Text = slide.Text;
            foreach (var (dot, i) in new[] { (Dot0, 0), (Dot1, 1), (Dot2, 2) })
                dot.Tag = i == _model.Slide ? "on" : "";

            // Tips.
            int tip = _model.TipIndex % SetupModel.Tips.Length;
            if (tip != _lastTip)
            {
                _lastTip = tip;
                TipText.Text = SetupModel.Tips[tip];
                TipDots.ItemsSource = SetupModel.Tips.Select((_, i) => i == tip ? "on" : "").ToList();
            }

            // Result buttons.
            bool installOk = _model.Success == true && !_model.UninstallMode;
            StartKasa.Visibility = installOk && _model.IsKasa ? Visibility.Visible : Visibility.Collapsed;
            OpenPanel.Visibility = installOk ? Visibility.Visible : Visibility.Collapsed;
            // The log buttons appear after any failure, both in install and in uninstall mode.
            CopyLog.Visibility = _model.Success == false ? Visibility.Visible : Visibility.Collapsed;
            OpenLog.Visibility = _model.Success == false ? Visibility.Visible : Visibility.Collapsed;

            // Timers.
            if (_model.Page == "progress") _tips.Start(); else _tips.Stop();
            if (_model.Page == "existing") _identity.Start(); else _identity.Stop();

            // Log tail.
            if (_model.LogText.Length != _logLength)
            {
                _logLength = _model.LogText.Length;
                // Scrolling is queued at Background priority so it runs after layout has taken in
                // the new log text.
                if (_model.ShowDetails)
                    Dispatcher.BeginInvoke(new Action(() => LogScroll.ScrollToEnd()),
                        DispatcherPriority.Background);
            }

            // Page transition.
            if (_model.Page != _lastPage)
            {
                string previous = _lastPage;
                _lastPage = _model.Page;
                // Skipped on the first Refresh, so the initial page appears without an animation
                // and without starting pairing.
                if (previous != null) PageIn();
                if (_model.Page == "pair" && previous != null) _host.StartPairing(null);
                if (_model.Page == "finish" && _model.Success == true) Celebrate(ResultBadge);
            }

            // İstenirse kurulum bitince Kasa açılır.
            if (!_launched && _model.Page == "finish" && installOk && _model.IsKasa && _model.LaunchAfter)
            {
                _launched = true;
                Dispatcher.BeginInvoke(new Action(() => _host.LaunchAfterInstall("kasa")));
            }
        }

        private void PageIn()
        {
            if (!Theme.Animations) return;
            // Each of these resources must exist with the cast type, and PageHost must carry a
            // TranslateTransform, or the casts below throw.
            Duration d = (Duration)FindResource("Motion.PageIn.Duration");
            KeySpline spline = (KeySpline)FindResource("Motion.PageIn.Spline");
            double distance = (double)FindResource("Motion.PageIn.TranslateY");
            PageHost.BeginAnimation(OpacityProperty, Ease(0, 1, d, spline));
            ((TranslateTransform)PageHost.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                Ease(distance, 0, d, spline));
        }

        private static DoubleAnimationUsingKeyFrames Ease(double from, double to, Duration duration, KeySpline spline)
        {
            // The discrete frame at time zero jumps to the from value whatever the current value
            // is, and the spline frame then eases it to the to value over the full duration.
            return new DoubleAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(duration.TimeSpan), spline)
                }
            };
        }

        private void Celebrate(FrameworkElement target)
        {
            // Does nothing unless the target's RenderTransform is a ScaleTransform; the same
            // animation grows X and Y together from 0.6 to 1.
            if (!Theme.Animations || target.RenderTransform is not ScaleTransform scale) return;
            var anim = new DoubleAnimation(0.6, 1, (Duration)FindResource("Motion.Celebrate.Duration"))
            { EasingFunction = (IEasingFunction)FindResource("Motion.Celebrate.Ease") };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        private void StartInstall()
        {
            // Clearing Success hides the result buttons, and switching to the progress page starts
            // the tip timer before the host begins reporting.
            _model.Error = null;
            _model.Success = null;
            _model.Report(0, "Hazırlanıyor…");
            _model.Page = "progress";
            _host.Start(_model.Options);
        }

        // --- Gezinme ---------------------------------------------------------
        private void OnNext(object sender, RoutedEventArgs e)
        {
            // Cleared first so each case can set its own error, or none.
            _model.Error = null;
            switch (_model.Page)
            {
                case "intro":
                    if (_model.Slide < Slides.Length - 1) _model.Slide++;
                    else _model.Page = "role";
                    break;

                case "role":
                    // The "existing" page is only for a hub whose identity was found; OnBack from
                    // "basic" uses the same test to return there.
                    _model.Page = _model.IsHub && _model.IdentityFound ? "existing" :
                        _model.Role == "image" ? "image" : "basic";
                    break;

                case "existing":
                    string ce = SetupPlan.ConfirmError(_model.Options);
                    if (ce != null) { _model.Error = ce; break; }
                    _model.Page = "basic";
                    break;

                case "basic":
                case "image":
                case "advanced":
                    // ConfirmError runs only when Validate returns null, and any message keeps the
                    // user on the page without starting the install.
                    string error = SetupPlan.Validate(_model.Options) ?? SetupPlan.ConfirmError(_model.Options);
                    if (error != null) { _model.Error = error; break; }
                    StartInstall();
                    break;

                case "pair":
                    _model.Page = "finish";
                    break;

                case "uninstall":
                    List<InstalledProduct> selected = _model.Products.Where(p => p.Selected).ToList();
                    if (selected.Count == 0)
                    {
                        // With products listed but none ticked, an error is shown; with no
                        // products at all, the host is closed instead.
                        _model.Error = _model.HasProducts ? "Kaldırılacak en az bir bileşen seçin." : null;
                        if (!_model.HasProducts) _host.Close();
                        return;
                    }
                    _model.Report(0, "Hazırlanıyor…");
                    _model.Page = "progress";
                    _host.Uninstall(selected, _model.PurgeData);
                    break;

                case "finish":
                    // Bir bileşen kurulamadıysa sonuç ekranından tekrar denenir.
                    if (_model.Success == false && !_model.UninstallMode) StartInstall();
                    else _host.Close();
                    break;
            }
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            _model.Error = null;
            // Pages not listed, such as progress, pair, finish and uninstall, ignore Back.
            switch (_model.Page)
            {
                case "intro":
                    if (_model.Slide > 0) _model.Slide--;
                    break;
                case "role": _model.Page = "intro"; break;
                case "existing": _model.Page = "role"; break;
                case "basic": _model.Page = _model.IsHub && _model.IdentityFound ? "existing" : "role"; break;
                case "image": _model.Page = "role"; break;
                case "advanced": _model.Page = "basic"; break;
                default: break;
            }
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Escape is always marked handled, even on pages where ConfirmCancel does nothing.
            if (e.Key == Key.Escape) { e.Handled = true; ConfirmCancel(); }
        }

        private void ConfirmCancel()
        {
            // Cancelling is offered only while work is running; the default No means pressing
            // Enter does not cancel.
            if (_model.Page != "progress") return;
            string question = _model.UninstallMode
                ? "Kaldırma iptal edilsin mi? Kaldırılmış bileşenler geri gelmez."
                : "Kurulum iptal edilsin mi? Yapılan değişiklikler geri alınır.";
            if (MessageBox.Show(this, question, "Ralrimex Kurulum", MessageBoxButton.YesNo,
                                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                _host.Cancel();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // During progress the close button only asks about cancelling and leaves the window
            // open.
            if (_model.Page == "progress") ConfirmCancel();
            else Close();
        }

        private void OnMinimize(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void OnAdvanced(object sender, RoutedEventArgs e) { _model.Page = "advanced"; }
        private void OnPairByCode(object sender, RoutedEventArgs e) { _model.PairByCode = true; }

        private void OnPairWithCode(object sender, RoutedEventArgs e)
        {
            string code = SetupPlan.Code(_model.PairEntry);
            // After SetupPlan.Code normalises the entry, only exactly eight characters from A–Z
            // and 0–9 pass, so "AB12CD34" is accepted and "AB12-CD34" is rejected unless Code
            // removes the dash.
            if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z0-9]{8}$"))
            {
                _model.Error = "Panel kodu 8 karakterdir (harf ve rakam).";
                return;
            }
            _model.Error = null;
            _host.StartPairing(code);
        }

        private void OnStartKasa(object sender, RoutedEventArgs e) { _host.LaunchAfterInstall("kasa"); }
        private void OnOpenPanel(object sender, RoutedEventArgs e) { _host.LaunchAfterInstall("panel"); }
        private void OnOpenLog(object sender, RoutedEventArgs e) { _host.LaunchAfterInstall("log"); }
        private void OnHelp(object sender, RoutedEventArgs e) { _host.LaunchAfterInstall("help"); }

        private void OnCopyLog(object sender, RoutedEventArgs e)
        {
            // Builds the result text, a blank line, the full log, and, when there is one, a line
            // with the log file path.
            string text = _model.ResultText + "\n\n" + _model.LogText +
                          (_model.LogFile.Length > 0 ? "\nGünlük dosyası: " + _model.LogFile : "");
            try
            {
                // Clipboard.SetText throws COMException when another process holds the clipboard,
                // so the button label changes only after a successful copy.
                Clipboard.SetText(text);
                CopyLog.Content = "Kopyalandı";
            }
            catch (COMException)
            {
                // Başka bir uygulama panoyu kilitleyebilir; kullanıcıya gerçeği söyleriz.
                _model.Error = "Pano şu an kullanılamıyor; Günlüğü aç ile dosyayı açın.";
            }
        }
    }
}
