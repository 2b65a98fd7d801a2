using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralrimex.Setup.Logic
{
    // The setup's rules: which parts a role installs, which options are valid,
    // and how the options become bundle variables.
    public static class SetupPlan
    {
        /// <summary>cashier: Hub + Kasa; hub; client: İstemci; image: İstemci into a diskless image; move: a Hub from an old PC.</summary>
        public static readonly string[] Roles = { "cashier", "hub", "client", "image", "move" };

        /// <summary>Install order.</summary>
        private static readonly string[] AllComponents = { "hub", "kasa", "client" };

        public static string[] Components(SetupOptions options)
        {
            if (options.Components.Trim().Length > 0)
            {
                var listed = options.Components.ToLowerInvariant().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return AllComponents.Where(listed.Contains).ToArray();
            }
            switch (options.Role)
            {
                case "cashier": return new[] { "hub", "kasa" };
                case "hub":
                case "move": return new[] { "hub" };
                case "client":
                case "image": return new[] { "client" };
                default: return new string[0];
            }
        }

        public static string Validate(SetupOptions options)
        {
            if (!Roles.Contains(options.Role)) return "Bilinmeyen görev: \"" + options.Role + "\".";
            if (!Uri.TryCreate(options.CloudUrl.Trim(), UriKind.Absolute, out var cloud) || (cloud.Scheme != "http" && cloud.Scheme != "https"))
                return "Bulut adresi http:// ya da https:// ile başlayan tam bir adres olmalı.";
            if (options.Role == "move" && Code(options.MoveCode).Length == 0) return "Taşıma için eski Hub'ın verdiği taşıma kodunu girin.";
            if (options.Role == "image" && options.ImageKey.Trim().Length == 0) return "İmaj kurulumu için panelden alınan imaj anahtarını girin.";
            var hub = options.HubAddress.Trim();
            if (hub.Length > 0 && !Regex.IsMatch(hub, @"^[A-Za-z0-9.\-]+(:[0-9]{1,5})?$"))
                return "Hub adresi ad ya da IP, isteğe bağlı :port olmalı (ör. 192.168.1.10:7073).";
            var fp = options.HubFingerprint.Trim();
            if (fp.Length > 0 && !Regex.IsMatch(fp, @"^[0-9A-Fa-f:\- ]+$"))
                return "Hub parmak izi onaltılık (0-9, A-F) olmalı.";
            return null;
        }

        public static string ConfirmError(SetupOptions options)
        {
            var turkish = new CultureInfo("tr-TR");
            if (options.PairingAction == "reset" && options.ConfirmText.Trim().ToLower(turkish) != options.IdentityBranch.ToLower(turkish))
                return "Eşlemeyi sıfırlamak için şubenin adını (" + options.IdentityBranch + ") yazın.";
            if ((options.Role == "client" || options.Role == "image") && options.KasaInstalled && !options.AllowOnCashier)
                return "Bu bilgisayarda Kasa kurulu. İstemciyi yine de kurmak için onay kutusunu işaretleyin.";
            return null;
        }

        /// <summary>The bundle variables, under the names that SetupApp.FromVariables reads.</summary>
        public static Dictionary<string, string> Variables(SetupOptions o)
        {
            string B(bool b) => b ? "1" : "0";
            return new Dictionary<string, string>
            {
                ["ROLE"] = o.Role, ["CLOUDURL"] = o.CloudUrl, ["PAIRCODE"] = o.PairCode,
                ["AUTOSTART"] = B(o.AutoStart), ["DESKTOPICON"] = B(o.DesktopIcon), ["STARTMENU"] = B(o.StartMenu),
                ["INSTALLDIR"] = o.InstallDir, ["KIOSK"] = B(o.Kiosk), ["STATIONNAME"] = o.StationName,
                ["HUB"] = o.HubAddress, ["HUBFP"] = o.HubFingerprint, ["MOVECODE"] = o.MoveCode,
                ["COMPONENTS"] = o.Components, ["RESETPAIRING"] = o.PairingAction, ["IMAGEMODE"] = o.ImageMode,
                ["IMAGEKEY"] = o.ImageKey, ["ALLOWONCASHIER"] = B(o.AllowOnCashier),
            };
        }

        public static string CloudBase(string url)
        {
            var trimmed = url.Trim().TrimEnd('/');
            return trimmed.Length == 0 ? "" : trimmed + "/";
        }

        /// <summary>The payload URL moved under the cloud from its "/indir/" part on.</summary>
        public static string DownloadUrl(string cloudUrl, string downloadUrl)
        {
            var cloud = CloudBase(cloudUrl);
            var at = downloadUrl.IndexOf("/indir/", StringComparison.Ordinal);
            return cloud.Length == 0 || at < 0 ? downloadUrl : cloud + downloadUrl.Substring(at + 1);
        }

        public static string Code(string text) => new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        public static string Fingerprint(string text) => new string(text.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

        public static string PairingActionOf(string value)
        {
            var v = value.Trim().ToLowerInvariant();
            return v == "keep" || v == "repair" || v == "reset" ? v : "";
        }
    }
}
