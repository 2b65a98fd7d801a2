using System.Collections.Generic;

namespace Ralrimex.Setup.Logic
{
    // What the wizard window asks of whoever runs it: the WiX bootstrapper
    // (SetupApp) or the preview host (Preview).
    public interface IInstallHost
    {
        void Start(SetupOptions options);
        void CheckIdentity();
        void StartPairing(string code = null);
        void Uninstall(IReadOnlyList<InstalledProduct> products, bool purgeData);
        void Cancel();
        void LaunchAfterInstall(string what);
        void Close();
    }
}
