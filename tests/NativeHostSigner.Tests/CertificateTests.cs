/*
 * Checks the host's LIST, CERT and SIGN answers against a certificate store built once for the
 * test class. CertificateStore runs Mono's certmgr with XDG_CONFIG_HOME pointed at a new temp
 * folder, and xUnit hands that one instance to every CertificateTests test through IClassFixture.
 * Each test starts its own Host with the same folder as its config home, so the host sees only
 * what the fixture added. The test where no certificate is picked points at a folder no certmgr
 * run has filled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace NativeHost.Signer.Tests
{
    // A user's store made by Mono's certmgr in a temp folder: a valid RSA certificate with its key,
    // an expired one and one issued by MS-Organization-Access.
    public class CertificateStore
    {
        /// <summary>
        /// Only a name at this point; certmgr and the host both receive it through XDG_CONFIG_HOME.
        /// </summary>
        public readonly string ConfigHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Loaded from the .cer file; tests use it only for its thumbprint, raw bytes and public
        /// key.
        /// </summary>
        public readonly X509Certificate2 Valid = new X509Certificate2(Path.Combine("data", "valid.cer"));

        public CertificateStore()
        {
            // Adds all three certificates to the My store, then imports the private key from the
            // PFX so the valid certificate can sign.
            Certmgr("-add -c My data/valid.cer");
            Certmgr("-add -c My data/expired.cer");
            Certmgr("-add -c My data/msorg.cer");
            Certmgr("-importKey -c -p teste My data/valid.pfx");
        }

        private void Certmgr(string arguments)
        {
            // The data paths are relative, so certmgr runs in the test binaries' folder.
            var start = new ProcessStartInfo("certmgr", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
            using (var certmgr = Process.Start(start))
            {
                // Output is drained before waiting so a full pipe cannot block certmgr; a non-zero
                // exit throws in the fixture's constructor and so fails every test in the class.
                certmgr.StandardOutput.ReadToEnd();
                certmgr.WaitForExit();
                Assert.Equal(0, certmgr.ExitCode);
            }
        }
    }

    public class CertificateTests : IClassFixture<CertificateStore>
    {
        private readonly CertificateStore store;

        public CertificateTests(CertificateStore store) { this.store = store; }

        [Fact]
        public void ListShowsOnlyValidCertificatesNotIssuedByExcludedIssuers()
        {
            // Three certificates are stored and Assert.Single demands exactly one back, so the
            // expired and MS-Organization-Access ones must both be filtered out.
            var certs = new Host(store.ConfigHome).Send(new { type = "LIST" })["certs"];

            var cert = Assert.Single(certs);
            Assert.Equal(store.Valid.Thumbprint, (string)cert["thumbPrint"]);
            Assert.Equal("CN=Assinador Teste", (string)cert["subject"]);
            Assert.Equal("Assinador Teste", (string)cert["commonName"]);
        }

        [Fact]
        public void CertAnswersThePickedCertificateAsPem()
        {
            // Where the selection dialog answers with the first certificate offered, the store
            // holds only one valid certificate, so the reply must be that one.
            var reply = new Host(store.ConfigHome).Send(new { type = "CERT", nonce = 7 });

            Assert.Equal("ok", (string)reply["result"]);
            Assert.Equal(store.Valid.Thumbprint, (string)reply["thumbPrint"]);
            // With header and footer stripped, the base64 must decode to the certificate's exact
            // DER bytes; Convert.FromBase64String skips any line breaks left between them.
            var pem = ((string)reply["certData"]).Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
            Assert.Equal(store.Valid.RawData, Convert.FromBase64String(pem));
        }

        [Fact]
        public void CertAnswersAndGoesOnWhenNoCertificateIsPicked()
        {
            // An unused config folder gives an empty store, so nothing can be picked; the ECHO
            // after it shows the same process still answers.
            var host = new Host(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

            Assert.Equal("Certificado não selecionado.", (string)host.Send(new { type = "CERT" })["result"]);
            Assert.Equal("ok", (string)host.Send(new { type = "ECHO" })["result"]);
        }

        [Fact]
        public void SignSignsSha256OfTheGivenBytesWithTheCertificateKey()
        {
            // The thumbprint is sent in lower case, so the host's lookup must match without regard
            // to case. The hash field lists signed bytes separated by commas: -128 stands for byte
            // 128 and 127 stays 127, as the expected array shows.
            var reply = new Host(store.ConfigHome).Send(new { type = "SIGN", cert = store.Valid.Thumbprint.ToLower(), hash = "1,2,3,-128,127" });

            Assert.Equal("ok", (string)reply["result"]);
            var signature = Convert.FromBase64String((string)reply["signature"]);
            var signed = new byte[] { 1, 2, 3, 128, 127 };
            // VerifyData hashes the five bytes with SHA-256 itself, so this passes only if the
            // host hashed the given bytes before signing with PKCS#1 v1.5 padding.
            Assert.True(store.Valid.GetRSAPublicKey().VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void SignAnswersWhatIsMissing()
        {
            var host = new Host(store.ConfigHome);

            // Each fault has its own message: no cert, then no hash, then an unknown thumbprint,
            // which is echoed back inside the text.
            Assert.Equal("Thumbprint do Certificado não informado.", (string)host.Send(new { type = "SIGN", hash = "1,2" })["result"]);
            Assert.Equal("Conteúdo para assinar não informado.", (string)host.Send(new { type = "SIGN", cert = store.Valid.Thumbprint })["result"]);
            Assert.Equal("Certificate not found for Thumbprint:ABCD.", (string)host.Send(new { type = "SIGN", cert = "ABCD", hash = "1,2" })["result"]);
        }
    }
}
