/*
 * Pins the behaviour of ReleaseCheck and Scrub: numeric version ordering with rejection of
 * malformed input, lowercase hex SHA-256 output, an RSA check over a newline-joined component,
 * version and hash, and masking of personal details before text is cut to length.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Ralrimex.Setup.Logic;
using Xunit;

namespace Ralrimex.Setup.Tests
{
    public class ReleaseCheckTests
    {
        [Fact]
        public void IsNewerComparesNumbersAndRejectsMalformed()
        {
            Assert.True(ReleaseCheck.IsNewer("1.10.0", "1.9.0"));
            Assert.False(ReleaseCheck.IsNewer("1.9.0", "1.10.0"));
            Assert.False(ReleaseCheck.IsNewer("1.2.0", "1.2"));
            Assert.True(ReleaseCheck.IsNewer("1.2.0.1", "1.2"));
            foreach (var bad in new[] { "", "2.x", "v2.0", "2..0" }) Assert.False(ReleaseCheck.IsNewer(bad, "1.0.0"));
        }

        [Fact]
        public void Sha256HexIsLowerCase() =>
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", ReleaseCheck.Sha256Hex(new MemoryStream(Encoding.ASCII.GetBytes("abc"))));

        [Fact]
        public void SignatureCoversComponentVersionAndHash()
        {
            using var rsa = new RSACryptoServiceProvider(2048);
            var key = Convert.ToBase64String(rsa.ExportCspBlob(false));
            // The signed message is component, version and hash joined by \n in UTF-8, so changing
            // any one of the three fields below must fail the check.
            var sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("setup\n1.4.0\nabc123"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.True(ReleaseCheck.VerifySignature(key, "setup", "1.4.0", "abc123", sig));
            Assert.False(ReleaseCheck.VerifySignature(key, "hub", "1.4.0", "abc123", sig));
            Assert.False(ReleaseCheck.VerifySignature(key, "setup", "1.4.1", "abc123", sig));
            Assert.False(ReleaseCheck.VerifySignature(key, "setup", "1.4.0", "abc124", sig));
            // A signature that is not base64 gives false rather than an exception.
            Assert.False(ReleaseCheck.VerifySignature(key, "setup", "1.4.0", "abc123", "not base64!"));
        }

        [Fact]
        public void ScrubMasksPersonalDetailsThenCuts()
        {
            var text = Scrub.Text(@"C:\Users\Ayşe Yılmaz\AppData\Local\Temp\x.log yazılamadı; ayse.yilmaz@ornek.com.tr", 500);
            Assert.Equal(@"C:\Users\[user]\AppData\Local\Temp\x.log yazılamadı; [email]", text);
            // Masking runs before the 10-character cut, so the result ends inside the [user]
            // marker: "C:\Users\[" is exactly ten characters.
            Assert.Equal(@"C:\Users\[", Scrub.Text(@"C:\Users\kasa\x", 10));
            Assert.Null(Scrub.Text(null, 10));
        }
    }
}
