/*
 * Stands in for the real install host, so the setup console can be driven and photographed with no
 * side effects. Run either renders screenshot frames, writes the app icon, or opens a live
 * MainWindow over a sample SetupModel chosen by page name. Sample supplies those canned states for
 * both paths. In the live path, the IInstallHost hooks fake progress through one DispatcherTimer,
 * driven by Tick, which writes into the shared model. The hooks rely on _window and _model, which
 * Run assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Ralrimex.Setup.Logic;

namespace Ralrimex.Setup
{
    // The setup console's preview host: steps through the whole flow
    // without touching msiexec, registry, HTTP or processes. Screenshot
    // mode renders one frame per page - repeatable, scriptable and part of
    // the visual baseline.
    internal sealed class Preview : IInstallHost
    {
        /// <summary>
        /// Matches the Version that the sample models carry.
        /// </summary>
        public string Version => "0.3.0";

        /// <summary>
        /// Assigned by Run. LaunchAfterInstall parents its message box on it, and Close closes it.
        /// </summary>
        private Window _window;
        /// <summary>
        /// Shared with MainWindow. Every fake step writes progress and pairing state here for the
        /// window to display.
        /// </summary>
        private SetupModel _model;
        /// <summary>
        /// The single timer behind any fake operation. Tick and Cancel stop it before replacing or
        /// ending it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Serves three roles: the screenshot order, the name part of each frame file, and the set
        /// of page names Run accepts as a start page.
        /// </summary>
        private static readonly string[] ShotPages =
            { "intro", "intro-2", "intro-3", "role", "existing", "basic", "basic-client", "image", "advanced",
              "progress", "progress-details", "pair", "finish", "finish-error", "uninstall" };

        public static int Run(string[] args)
        {
            // Explicit shutdown keeps the app alive while shot windows are created and closed. For
            // the same reason, the live path must call Shutdown itself.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            // "shot <dir>" and "icon <path>" are headless modes that return before any theme or
            // window setup.
            if (args.Length >= 2 && args[0] == "shot") return Shots(app, args[1]);
            if (args.Length >= 2 && args[0] == "icon") return Icon(args[1]);

            // An explicit "dark" wins, then "light", then the system setting.
            bool dark = args.Contains("dark") || (!args.Contains("light") && Theme.SystemIsDark());
            Theme.Apply(app.Resources, dark);

            var host = new Preview();
            // For example, passing "basic-client" opens the basic page with the client sample.
            // Args that are not page names are ignored here.
            string start = args.FirstOrDefault(a => ShotPages.Contains(a)) ?? "intro";
            var model = Sample(start);
            var w = new MainWindow(model, host);
            host._window = w;
            host._model = model;
            // Mica is tried once the window handle exists. The background is cleared only when it
            // succeeds, so the backdrop can show through.
            w.SourceInitialized += (_, _) => { if (Theme.TryMica(w, dark)) w.Background = Brushes.Transparent; };
            // Required because of OnExplicitShutdown: without it, closing the window would leave
            // app.Run blocking.
            w.Closed += (_, _) => app.Shutdown();
            w.Show();
            app.Run();
            return 0;
        }

        private static SetupModel Sample(string shot)
        {
            var m = new SetupModel { CloudUrl = "https://cloud.example/", Version = "0.3.0", Stations = "18", AlwaysOn = true,
                LogFile = @"C:\Users\kasa\AppData\Local\Temp\RalrimexSetup_20261210.log" };
            // The page is the text before the first dash, so "progress-details" opens the progress
            // page and "finish-error" the finish page. The full name picks the variant in the
            // switch.
            string page = shot.Split('-')[0];
            switch (shot)
            {
                case "existing":
                    m.IdentityFound = true; m.IdentityState = "paired"; m.IdentityBranch = "Kadıköy"; m.IdentityHubId = "hub_7q2m9xkd";
                    m.IdentityLastSync = "3 dk önce"; m.IdentityRunning = true;
                    m.PairingAction = "reset"; m.ConfirmText = "Kadı";
                    break;
                case "basic":
                    m.PairCode = "K7Q2M9XA";                 // screenshot literal, not a real code
                    break;
                case "basic-client":
                    m.Role = "client"; m.KasaInstalled = true; m.PairCode = "482913";
                    break;
                case "image":
                    m.Role = "image"; m.ImageKey = "img_4kq9X2mZp7Lr8sVt3nBwQe"; m.HubAddress = "192.168.1.10:7073"; m.Kiosk = true;
                    break;
                case "advanced":
                    m.Role = "client"; m.HubAddress = "192.168.1.10:7073"; m.StationName = "PC-07"; m.Kiosk = true;
                    break;
                case "progress":
                case "progress-details":
                    m.Log("Paketler denetleniyor");
                    m.Report(18, "Ralrimex Hub indiriliyor…"); m.Report(31, "Ralrimex Hub kuruluyor…"); m.Report(46, "Ralrimex Kasa indiriliyor…");
                    m.TipIndex = 1; m.ShowDetails = shot == "progress-details";
                    break;
                case "pair":
                    m.Report(100, "Ralrimex Hub kuruldu"); m.Success = true;
                    m.PairState = "waiting"; m.PairUserCode = "KQ7M-29XD";
                    m.PairVerifyUrl = "https://cloud.example/eslestir?kod=KQ7M29XD"; m.PairQr = Qr.Of(m.PairVerifyUrl);
                    break;
                case "finish":
                    m.LaunchAfter = false;
                    // Builds the success text through SetupModel.DoneText, just as Start does at
                    // the end of a fake install.
                    m.Finish(true, SetupModel.DoneText(new SetupOptions { Role = "cashier" }));
                    break;
                case "finish-error":
                    m.Log("hata 1603: Ralrimex Kasa: Kurulum sırasında önemli bir hata oluştu.");
                    m.Report(62, "Ralrimex Kasa kuruluyor…");
                    m.Finish(false, "Ralrimex Kasa kurulamadı ve yapılan değişiklikler geri alındı. Hub olduğu gibi duruyor. "
                        + "İnternet bağlantısını kontrol edip yeniden deneyin; sorun sürerse günlüğü kopyalayıp destek ekibine gönderin.");
                    break;
                case "uninstall":
                    m.UninstallMode = true;
                    // Client is explicitly unselected, so the frame shows rows in both states.
                    m.Products = new List<InstalledProduct>
                    {
                        new("client", "Ralrimex İstemci", "{00000000-0000-0000-0000-000000000001}", "0.3.0") { Selected = false },
                        new("kasa", "Ralrimex Kasa", "{00000000-0000-0000-0000-000000000002}", "0.3.0"),
                        new("hub", "Ralrimex Hub", "{00000000-0000-0000-0000-000000000003}", "0.3.0"),
                    };
                    break;
            }
            m.Page = page;
            return m;
        }

        private static int Shots(Application app, string dir)
        {
            System.IO.Directory.CreateDirectory(dir);
            // Light frames come first, then dark. Clearing the resources first keeps one theme's
            // keys from lingering into the other.
            foreach (bool dark in new[] { false, true })
            {
                app.Resources.Clear();
                Theme.Apply(app.Resources, dark);
                foreach (string p in ShotPages)
                {
                    var model = Sample(p);
                    // "intro-2" has p[6] = '2', giving Slide 1, and "intro-3" gives 2. Plain
                    // "intro" has no dash and keeps the default slide.
                    if (p.StartsWith("intro-", StringComparison.Ordinal)) model.Slide = p[6] - '1';   // 1/2/3 carousel slides
                    var w = new MainWindow(model, new Preview());
                    // Detach the chrome and render on a standalone surface, so the window
                    // background never leaks into the frame and Mica never blocks capture.
                    var root = (FrameworkElement)w.Content;
                    // The content must be detached before it can become the Border's child, since
                    // a WPF element has only one logical parent.
                    w.Content = null;
                    var surface = new System.Windows.Controls.Border
                    {
                        Background = (Brush)app.Resources["Brush.Bg.Canvas"],
                        Child = root, Width = w.Width, Height = w.Height, DataContext = model,
                    };
                    // The window's resources, text defaults and DataContext are copied onto the
                    // surface, because leaving the window cuts the content off from what it
                    // inherited there.
                    surface.Resources.MergedDictionaries.Add(w.Resources);
                    System.Windows.Documents.TextElement.SetForeground(surface, (Brush)app.Resources["Brush.Text.Primary"]);
                    System.Windows.Documents.TextElement.SetFontFamily(surface, (FontFamily)app.Resources["Font.Body"]);
                    System.Windows.Documents.TextElement.SetFontSize(surface, w.FontSize);
                    System.Windows.Media.TextOptions.SetTextFormattingMode(surface, System.Windows.Media.TextFormattingMode.Ideal);
                    // The surface is never shown, so layout is run by hand at the window's size.
                    surface.Measure(new Size(w.Width, w.Height));
                    surface.Arrange(new Rect(0, 0, w.Width, w.Height));
                    surface.UpdateLayout();
                    // Pumps the dispatcher down to Loaded priority, so queued work at higher
                    // priorities runs before capture.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    // 144 dpi is 1.5 × 96, so the frame is the window scaled by 1.5. For example,
                    // a 900 × 600 window gives a 1350 × 900 PNG.
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(w.Width * 1.5), (int)(w.Height * 1.5), 144, 144, PixelFormats.Pbgra32);
                    rtb.Render(surface);
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    // Produces names like setup-basic-client-dark.png. 15 pages in two themes give
                    // 30 files, and File.Create overwrites earlier ones.
                    using (var f = System.IO.File.Create(System.IO.Path.Combine(dir, $"setup-{p}-{(dark ? "dark" : "light")}.png"))) enc.Save(f);
                    w.Close();
                }
            }
            return 0;
        }

        // The setup program's own icon: the brand logo on the pair gradient,
        // 16/24/32/48/64/256 in one multi-size ICO.
        private static int Icon(string path)
        {
            int[] sizes = { 16, 24, 32, 48, 64, 256 };
            var pngs = sizes.Select(px =>
            {
                var grad = new LinearGradientBrush(Color.FromRgb(36, 87, 245), Color.FromRgb(11, 143, 217), 30);
                var tile = new System.Windows.Controls.Border
                {
                    Width = 64, Height = 64, CornerRadius = new CornerRadius(18), Background = grad,
                    Child = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M16.5,8.5 A6,6 0 1 0 16.5,15.5"), Stroke = Brushes.White, StrokeThickness = 2.8,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stretch = Stretch.Uniform,
                        Margin = new Thickness(18, 16, 20, 16),
                    },
                };
                // Every size draws the same 64-unit tile and lets the Viewbox scale it, so the 16
                // px icon is the 64 design shrunk, not redrawn.
                var v = new System.Windows.Controls.Viewbox { Width = px, Height = px, Child = tile };
                v.Measure(new Size(px, px)); v.Arrange(new Rect(0, 0, px, px));
                // At 96 dpi one unit is one pixel, so the bitmap is exactly px square.
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(v);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                using var ms = new System.IO.MemoryStream();
                enc.Save(ms);
                // Each size becomes a complete PNG file in memory, which ICO entries may hold as
                // is.
                return ms.ToArray();
            }).ToList();
            using var w = new System.IO.BinaryWriter(System.IO.File.Create(path));
            // ICO header: a reserved zero, type 1 for icon, then the image count.
            w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
            // Image data starts after the 6-byte header and one 16-byte directory entry per size:
            // 6 + 16 × 6 = 102 here.
            int offset = 6 + 16 * sizes.Length;
            for (int i = 0; i < sizes.Length; i++)
            {
                // Width and height are single bytes, where 0 stands for 256.
                w.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i])); w.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
                // No palette, a reserved zero, one plane and 32 bits per pixel.
                w.Write((byte)0); w.Write((byte)0); w.Write((short)1); w.Write((short)32);
                // Each offset follows the previous image, so the PNGs below must be written in
                // this same order.
                w.Write(pngs[i].Length); w.Write(offset);
                offset += pngs[i].Length;
            }
            foreach (var p in pngs) w.Write(p);
            return 0;
        }

        // --- fake execution with real pacing ------------------------------
        public void Start(SetupOptions options)
        {
            // Each component contributes a download step, then an install step, in the order
            // SetupPlan returns them.
            var steps = SetupPlan.Components(options).SelectMany(c => new[] { (c, "indiriliyor"), (c, "kuruluyor") }).ToList();
            Tick(100, i =>
            {
                // Spreads ticks 1..100 evenly over the steps. With two components there are four
                // steps: i = 30 gives 120 / 100 = 1, the second step, and i = 100 gives 4, which
                // is clamped to index 3.
                var (comp, verb) = steps[Math.Min(steps.Count - 1, i * steps.Count / 100)];
                _model.Report(i, $"{Name(comp)} {verb}…");
                // The final tick also finishes the run with the real success text.
                if (i == 100) _model.Finish(true, SetupModel.DoneText(options));
            });
        }

        /// <summary>
        /// Any component other than hub or kasa is named as the client product.
        /// </summary>
        private static string Name(string c) => c == "hub" ? "Ralrimex Hub" : c == "kasa" ? "Ralrimex Kasa" : "Ralrimex İstemci";

        private void Tick(int count, Action<int> step)
        {
            // Stopping the old timer first keeps two fake runs from reporting into the model at
            // once.
            _timer?.Stop();
            int n = 0;
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            // The count is checked before step runs, so step sees n = 1..count and the final value
            // exactly once. At 120 ms, 100 ticks take about 12 seconds.
            _timer.Tick += (_, _) => { if (++n >= count) _timer.Stop(); step(n); };
            _timer.Start();
        }

        public void CheckIdentity() { }     // Sample() already carries identity

        public void StartPairing(string code = null)
        {
            _model.PairState = "starting";
            // The code and QR appear at tick 8, about a second in, and pairing completes at tick
            // 70, about 8.4 s in. Other ticks change nothing.
            Tick(70, i =>
            {
                if (i == 8) { _model.PairUserCode = "KQ7M-29XD"; _model.PairVerifyUrl = "https://cloud.example/eslestir?kod=KQ7M29XD"; _model.PairQr = Qr.Of(_model.PairVerifyUrl); _model.PairState = "waiting"; }
                if (i == 70) { _model.PairBranch = "Kadıköy"; _model.PairState = "paired"; }
            });
        }

        public void Uninstall(IReadOnlyList<InstalledProduct> products, bool purgeData)
        {
            Tick(60, i =>
            {
                // Same spread as Start. With three products, i = 20 gives 60 / 60 = 1, the second
                // product.
                var p = products[Math.Min(products.Count - 1, i * products.Count / 60)];
                // Scales 60 ticks onto 100 percent; for example, tick 30 reports 50.
                _model.Report(i * 100.0 / 60, $"{p.Name} kaldırılıyor…");
                if (i == 60) _model.Finish(true, purgeData ? "Seçtiğiniz bileşenler ve bu bilgisayardaki verileri kaldırıldı." : "Seçtiğiniz bileşenler kaldırıldı.");
            });
        }

        public void Cancel()
        {
            // Halts whichever fake run is active before marking the model as failed.
            _timer?.Stop();
            _model.Finish(false, "Kurulum iptal edildi. Yapılan değişiklikler geri alındı.");
        }

        /// <summary>
        /// Shows a message naming the target instead of launching anything.
        /// </summary>
        public void LaunchAfterInstall(string what) =>
            MessageBox.Show(_window, $"Önizleme: \"{what}\" burada açılır.", "Ralrimex Kurulum");
        public void Close() => _window?.Close();
    }
}
