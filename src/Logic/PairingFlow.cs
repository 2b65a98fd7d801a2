using System;
using System.Collections.Generic;
using System.Threading;

namespace Ralrimex.Setup.Logic
{
    // Pairs the local Hub with the cloud through its desk API: a panel code when
    // one is given, else a fresh device code for the user to approve by phone.
    public static class PairingFlow
    {
        public sealed class Pairing
        {
            public string State { get; set; } = "";
            public string UserCode { get; set; } = "";
            public string VerificationUri { get; set; } = "";
            public string VerificationUriComplete { get; set; } = "";
            public string BranchName { get; set; } = "";
            public string Error { get; set; } = "";
        }

        public sealed class Result
        {
            /// <summary>The given code was refused and a fresh code was started instead.</summary>
            public bool FellBack { get; set; }
            public Pairing Pairing { get; set; }
        }

        /// <summary>Returns once there is a code to show, a final state, or fresh() turns false. WebException goes up.</summary>
        public static Result Start(string cloudBase, string code, Action<string> log, Func<bool> fresh)
        {
            var result = new Result();
            Dictionary<string, object> data;
            if (!string.IsNullOrEmpty(code))
            {
                try { data = HubLocal.SubmitCode(code); }
                catch (InvalidOperationException e)
                {
                    log("pairing code refused: " + e.Message);
                    result.FellBack = true;
                    data = HubLocal.StartPairing();
                }
            }
            else data = HubLocal.StartPairing();
            var pairing = Of(data, cloudBase);
            while (pairing.UserCode.Length == 0 && pairing.State != "paired" && pairing.State != "error" && pairing.Error.Length == 0 && fresh())
            {
                Thread.Sleep(2000);
                pairing = Of(HubLocal.Poll(), cloudBase);
            }
            result.Pairing = pairing;
            return result;
        }

        private static Pairing Of(Dictionary<string, object> d, string cloudBase) => new Pairing
        {
            State = HubLocal.S(d, "state"),
            UserCode = HubLocal.S(d, "userCode"),
            VerificationUri = Absolute(HubLocal.S(d, "verificationUri"), cloudBase),
            VerificationUriComplete = Absolute(HubLocal.S(d, "verificationUriComplete"), cloudBase),
            BranchName = HubLocal.S(d, "activatedBranch"),
            Error = HubLocal.S(d, "error"),
        };

        private static string Absolute(string uri, string cloudBase) =>
            uri.Length == 0 || cloudBase.Length == 0 || Uri.IsWellFormedUriString(uri, UriKind.Absolute) ? uri : new Uri(new Uri(cloudBase), uri).ToString();
    }
}
