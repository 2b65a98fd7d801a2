/*
 * Checks SetupModel as the wizard's state: which page Finish leads to, how Report records progress
 * and status lines, that Options copies the model's fields into a SetupOptions, and how a failure
 * is marked in the step list.
 */
using Ralrimex.Setup.Logic;
using Xunit;

namespace Ralrimex.Setup.Tests
{
    public class SetupModelTests
    {
        [Theory]
        [InlineData("cashier", false, true, "pair")]
        [InlineData("client", false, true, "finish")]
        [InlineData("move", false, true, "finish")]
        [InlineData("cashier", true, true, "finish")]
        [InlineData("hub", false, false, "finish")]
        public void FinishGoesToPairingOnlyAfterAHubInstall(string role, bool uninstall, bool ok, string page)
        {
            // Only a successful, non-uninstall run with role cashier leads to the pair page.
            // Uninstall, failure, and the client and move roles all end on finish.
            var m = new SetupModel { Role = role, UninstallMode = uninstall };
            m.Finish(ok, "bitti");
            Assert.Equal(page, m.Page);
            Assert.Equal(ok, m.Success);
        }

        [Fact]
        public void ReportLogsAStatusOnlyWhenItChanges()
        {
            var m = new SetupModel();
            m.Report(10, "Ralrimex Hub indiriliyor…");
            m.Report(20, "Ralrimex Hub indiriliyor…");
            m.Report(30, "Ralrimex Hub kuruluyor…");
            Assert.Equal(30, m.Progress);
            // Progress always takes the latest value, but a status is appended to LogText only
            // when it differs from the previous one. Three calls here give two lines joined by \n.
            Assert.Equal("Ralrimex Hub indiriliyor…\nRalrimex Hub kuruluyor…", m.LogText);
        }

        [Fact]
        public void OptionsCarryTheModel()
        {
            var m = new SetupModel { Role = "client", CloudUrl = "https://c.example/", HubAddress = "pc1:7073", Kiosk = true, AutoStart = false,
                KasaInstalled = true, PairingAction = "reset", ConfirmText = "Moda", IdentityBranch = "Moda", LaunchAfter = false };
            var o = m.Options;
            Assert.Equal(new object[] { "client", "https://c.example/", "pc1:7073", true, false, true, "reset", false },
                new object[] { o.Role, o.CloudUrl, o.HubAddress, o.Kiosk, o.AutoStart, o.KasaInstalled, o.PairingAction, o.LaunchAfter });
            // The options carry KasaInstalled without any consent set, so ConfirmError asks for it
            // even for the client role.
            Assert.Equal("Bu bilgisayarda Kasa kurulu. İstemciyi yine de kurmak için onay kutusunu işaretleyin.", SetupPlan.ConfirmError(o));
            Assert.False(m.IsHub);
        }

        [Fact]
        public void AFailedInstallMarksTheInstallStep()
        {
            var m = new SetupModel { Page = "progress" };
            // FailedStep stays -1 until a failure.
            Assert.Equal(-1, m.FailedStep);
            var installing = m.StepIndex;
            m.Finish(false, "Ralrimex Kasa kurulamadı.");
            // Finish(false) records the step that was current, the one titled Kurulum, as failed.
            Assert.Equal(installing, m.FailedStep);
            Assert.Equal("Kurulum", m.StepTitles[m.FailedStep]);
            // After a failure, StepIndex moves on to the last step.
            Assert.Equal(m.StepTitles.Length - 1, m.StepIndex);
        }
    }
}
