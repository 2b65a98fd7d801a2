namespace Ralrimex.Setup.Logic
{
    // The options of one install, from the command line (quiet) or the wizard.
    // Text options are never null.
    public sealed class SetupOptions
    {
        public string Role { get; set; } = "";
        public string CloudUrl { get; set; } = "";
        public string PairCode { get; set; } = "";
        public bool AutoStart { get; set; }
        public bool DesktopIcon { get; set; }
        public bool StartMenu { get; set; }
        public bool LaunchAfter { get; set; } = true;
        public string InstallDir { get; set; } = "";
        public bool Kiosk { get; set; }
        public string StationName { get; set; } = "";
        public string HubAddress { get; set; } = "";
        public string HubFingerprint { get; set; } = "";
        public string MoveCode { get; set; } = "";
        public string Components { get; set; } = "";
        public string PairingAction { get; set; } = "";
        public string ImageMode { get; set; } = "";
        public string ImageKey { get; set; } = "";
        public bool AllowOnCashier { get; set; }
        public bool KasaInstalled { get; set; }
        /// <summary>What the user typed to confirm a pairing reset, and the found Hub's branch.</summary>
        public string ConfirmText { get; set; } = "";
        public string IdentityBranch { get; set; } = "";
    }
}
