/*
 * Specifies SetupPlan's pure rules: which option sets Validate and ConfirmError accept, which
 * components a role installs, the variable names and values handed to the bundle, how cloud and
 * download URLs are rebuilt, and how user-typed codes, fingerprints and pairing actions are
 * normalised.
 */
using System.Linq;
using Ralrimex.Setup.Logic;
using Xunit;

namespace Ralrimex.Setup.Tests
{
    public class SetupPlanTests
    {
        /// <summary>
        /// A cashier role with an https cloud URL is the baseline that Validate accepts; each case
        /// below changes one thing from it.
        /// </summary>
        private static SetupOptions Valid(string role = "cashier") => new SetupOptions { Role = role, CloudUrl = "https://ralrimex.example/" };

        [Fact]
        public void ValidateReportsEachProblem()
        {
            Assert.Null(SetupPlan.Validate(Valid()));
            // Role kasa is rejected here and, further down, maps to no components at all.
            Assert.NotNull(SetupPlan.Validate(Valid("kasa")));
            // Both an ftp scheme and a host with no scheme fail as cloud URLs.
            Assert.NotNull(SetupPlan.Validate(new SetupOptions { Role = "hub", CloudUrl = "ftp://ralrimex.example/" }));
            Assert.NotNull(SetupPlan.Validate(new SetupOptions { Role = "hub", CloudUrl = "ralrimex.example" }));
            Assert.NotNull(SetupPlan.Validate(Valid("move")));
            // Move needs a MoveCode, and a lower-case code with a dash is accepted before
            // normalisation.
            Assert.Null(SetupPlan.Validate(new SetupOptions { Role = "move", CloudUrl = "https://ralrimex.example/", MoveCode = "ab-12" }));
            Assert.NotNull(SetupPlan.Validate(Valid("image")));
            var client = Valid("client");
            client.HubAddress = "192.168.1.10:7073";
            // A client accepts host:port as the hub address and a colon-separated hex fingerprint
            // in mixed case.
            client.HubFingerprint = "AB:cd:01";
            Assert.Null(SetupPlan.Validate(client));
            // A hub address written as a URL with a scheme is rejected.
            client.HubAddress = "http://192.168.1.10/";
            Assert.NotNull(SetupPlan.Validate(client));
            client.HubAddress = "";
            // The address is emptied and the fingerprint given non-hex letters together, so this
            // case fails on at least one of them.
            client.HubFingerprint = "AB:XY";
            Assert.NotNull(SetupPlan.Validate(client));
        }

        [Fact]
        public void ConfirmErrorAsksForTheBranchAndForKasaConsent()
        {
            var reset = new SetupOptions { Role = "hub", PairingAction = "reset", IdentityBranch = "Kadıköy", ConfirmText = "Kadı" };
            // A prefix of the branch name is not enough to confirm a pairing reset.
            Assert.NotNull(SetupPlan.ConfirmError(reset));
            // The confirmation still matches after trimming and ignoring case, even with the
            // dotless ı in the branch name.
            reset.ConfirmText = " KADIKÖY ";
            Assert.Null(SetupPlan.ConfirmError(reset));
            var client = new SetupOptions { Role = "image", KasaInstalled = true };
            // With Kasa installed, the image role is also refused until AllowOnCashier is set.
            Assert.NotNull(SetupPlan.ConfirmError(client));
            client.AllowOnCashier = true;
            Assert.Null(SetupPlan.ConfirmError(client));
        }

        [Fact]
        public void ComponentsFollowTheRoleUnlessListed()
        {
            // By role: cashier installs hub then kasa, move installs hub only, and image installs
            // client only.
            Assert.Equal(new[] { "hub", "kasa" }, SetupPlan.Components(Valid()));
            Assert.Equal(new[] { "hub" }, SetupPlan.Components(Valid("move")));
            Assert.Equal(new[] { "client" }, SetupPlan.Components(Valid("image")));
            Assert.Empty(SetupPlan.Components(Valid("kasa")));
            var listed = Valid("client");
            listed.Components = "client, HUB";
            // An explicit list is split on commas, trimmed and lower-cased, and comes out as hub
            // before client whatever order it was typed in.
            Assert.Equal(new[] { "hub", "client" }, SetupPlan.Components(listed));
        }

        [Fact]
        public void VariablesUseTheNamesThatTheBundleReads()
        {
            var v = SetupPlan.Variables(new SetupOptions { Role = "hub", AutoStart = false, Kiosk = true, PairingAction = "reset", HubAddress = "pc1" });
            // The keys are upper-case names, and booleans become "0" or "1".
            Assert.Equal(new[] { "hub", "0", "1", "reset", "pc1" }, new[] { v["ROLE"], v["AUTOSTART"], v["KIOSK"], v["RESETPAIRING"], v["HUB"] });
        }

        [Fact]
        public void UrlsMoveUnderTheCloud()
        {
            // Surrounding spaces are trimmed and trailing slashes collapse to one; a blank input
            // gives "".
            Assert.Equal("https://ralrimex.example/", SetupPlan.CloudBase(" https://ralrimex.example// "));
            Assert.Equal("", SetupPlan.CloudBase("  "));
            // The download keeps the path from /indir/ onward and drops the rest (here "v2"),
            // putting it under the given base; an empty base leaves the URL unchanged.
            Assert.Equal("http://127.0.0.1:7080/indir/Ralrimex.Hub.msi",
                SetupPlan.DownloadUrl("http://127.0.0.1:7080", "https://cdn.example/v2/indir/Ralrimex.Hub.msi"));
            Assert.Equal("https://cdn.example/indir/a.msi", SetupPlan.DownloadUrl("", "https://cdn.example/indir/a.msi"));
        }

        [Fact]
        public void CodesAreNormalised()
        {
            // Codes lose their dash and become upper case, and fingerprints lose their colons.
            Assert.Equal("KQ7M29XD", SetupPlan.Code("kq7m-29xd"));
            Assert.Equal("ABCD01", SetupPlan.Fingerprint("ab:cd:01"));
            // A known pairing action is lower-cased, while an unknown one such as "wipe" becomes
            // "".
            Assert.Equal(new[] { "reset", "" }, new[] { "RESET", "wipe" }.Select(SetupPlan.PairingActionOf));
        }
    }
}
