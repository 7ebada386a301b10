/*
 * xUnit tests of the Application layer: batch signing, certificate loading and listing, string
 * encryption, proxy settings, performance counters and the STDout event. Signing tests share the
 * Batch of two NFe elements and check each result with AssertSignedAndValid. Tests that touch the
 * user certificate store, the proxy file or STDout undo their change in finally blocks so later
 * tests start clean.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using NFeServices.Application;
using Xunit;

namespace NFeServices.Tests
{
    public class ApplicationTests
    {
        /// <summary>
        /// Two NFe elements whose infNFe children carry the Ids NFe1 and NFe2, so a correct run
        /// yields two separate signatures.
        /// </summary>
        private const string Batch = "<enviNFe><NFe><infNFe Id=\"NFe1\"><v>1</v></infNFe></NFe><NFe><infNFe Id=\"NFe2\"><v>2</v></infNFe></NFe></enviNFe>";

        private static void AssertSignedAndValid(string signedXml)
        {
            // Whitespace is preserved so the XML is checked exactly as signed; reformatting it
            // would change the digest.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(signedXml);
            XmlNodeList nfes = doc.GetElementsByTagName("NFe");
            Assert.Equal(2, nfes.Count);
            foreach (XmlElement nfe in nfes)
            {
                XmlElement signature = (XmlElement)nfe.GetElementsByTagName("Signature")[0];
                SignedXml check = new SignedXml(nfe);
                check.LoadXml(signature);
                // The signed reference must point at the first child's Id, for example "#NFe1".
                Assert.Equal("#" + ((XmlElement)nfe.FirstChild).GetAttribute("Id"), ((Reference)check.SignedInfo.References[0]).Uri);
                // true checks only the signature value, leaving out the trust chain of the
                // self-signed test certificate.
                Assert.True(check.CheckSignature(TestData.Certificate, true));
            }
        }

        [Fact]
        public void SignDocumentBatch_SignsEachElementByIdOrXPath()
        {
            string signed;
            NFeUtils.signDocumentBatch(Batch, out signed, TestData.Certificate.SerialNumber, "NFe", "infNFe");
            AssertSignedAndValid(signed);

            // Same batch, this time naming the Id attribute by path with the extra flag set; both
            // forms must give a valid result.
            NFeUtils.signDocumentBatch(Batch, out signed, TestData.Certificate.SerialNumber, "NFe", "infNFe/@Id", true);
            AssertSignedAndValid(signed);
        }

        [Fact]
        public void SignDocumentBatch_FailsOnBadXmlAndUnknownCertificate()
        {
            string signed;
            // Unclosed XML must fail with a message about loading the document.
            Exception bad = Assert.ThrowsAny<Exception>(() => NFeUtils.signDocumentBatch("<enviNFe><NFe>", out signed, TestData.Certificate.SerialNumber, "NFe", "infNFe"));
            Assert.StartsWith("não foi possível carregar o documento xml", bad.Message);

            // A serial number never added to the cache must fail with the ERRO_CERT prefix.
            Exception unknown = Assert.ThrowsAny<Exception>(() => NFeUtils.signDocumentBatch(Batch, out signed, "00AB", "NFe", "infNFe"));
            Assert.StartsWith("ERRO_CERT", unknown.Message);
        }

        [Fact]
        public void Certificates_LoadFromFileAndSerialNumber()
        {
            // A missing file gives null, while a wrong password throws.
            Assert.Null(NFeUtils.loadCertificateFromFile("/nonexistent/cert.pfx", "senha"));
            Assert.ThrowsAny<Exception>(() => NFeUtils.loadCertificateFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "test.pfx"), "errada"));
            // Same instance: the lookup returns the object TestData registered, not a copy.
            Assert.Same(TestData.Certificate, NFeUtils.loadCertificateFromSerialNumber(TestData.Certificate.SerialNumber));
            // Registering a serial number already in the cache throws.
            Assert.Throws<ArgumentException>(() => NFeUtils.addCertificateToInternalStore(TestData.Certificate.SerialNumber, TestData.Certificate));

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // A copy made from RawData is added so the listing finds the certificate in the user
            // store.
            store.Add(new X509Certificate2(TestData.Certificate.RawData));
            try
            {
                // the self-signed test certificate has no trusted chain: listed among all, not among the valid ones
                Assert.Contains(TestData.Certificate, NFeUtils.getCertificateList(true).Cast<X509Certificate2>());
                Assert.DoesNotContain(TestData.Certificate, NFeUtils.getCertificateList(false).Cast<X509Certificate2>());
            }
            finally
            {
                store.Remove(TestData.Certificate);
                store.Close();
            }
        }

        [Fact]
        public void EncryptString_RoundTripsOnlyWithThePassword()
        {
            string cipher = GenericUtils.EncryptString("texto secreto", "senha");
            Assert.NotEqual("texto secreto", cipher);
            Assert.Equal("texto secreto", GenericUtils.DecryptString(cipher, "senha"));
            // Without the flag a wrong password returns null; with it, the failure is thrown.
            Assert.Null(GenericUtils.DecryptString(cipher, "outra"));
            Assert.ThrowsAny<Exception>(() => GenericUtils.DecryptString(cipher, "outra", true));
            Assert.Equal(string.Empty, GenericUtils.EncryptString("", "senha"));
        }

        [Fact]
        public void ProxySettings_SavedAndApplied()
        {
            // The same path loadProxyConfig reads: proxy.settings next to the running executable.
            string settings = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "proxy.settings");
            try
            {
                new ProxyConfigurations { ProxyMode = ProxyModes.Manual, Address = "proxy.local", Port = 3128, RequiresAuthentication = true, UserName = "u", Password = "senha-do-proxy" }.Save();
                // Save both writes the file, without the password in plain text, and applies it at
                // once, as the checks that follow show.
                Assert.DoesNotContain("senha-do-proxy", File.ReadAllText(settings));
                WebProxy manual = Assert.IsType<WebProxy>(WebRequest.DefaultWebProxy);
                Assert.Equal(new Uri("http://proxy.local:3128/"), manual.Address);
                // UseProxyForLocalAddress is left unset, so local addresses are expected to bypass
                // the proxy.
                Assert.True(manual.BypassProxyOnLocal);
                Assert.Equal("u", ((NetworkCredential)manual.Credentials).UserName);
                Assert.Equal("senha-do-proxy", ((NetworkCredential)manual.Credentials).Password);

                new ProxyConfigurations { ProxyMode = ProxyModes.Default, Address = "proxy.local", Port = 3128 }.Save();
                // Default mode must fall back to the system proxy, so an outside address is no
                // longer routed through proxy.local.
                Assert.NotEqual("proxy.local", WebRequest.DefaultWebProxy.GetProxy(new Uri("http://example.com/")).Host);
            }
            finally
            {
                // Deleting the file in finally keeps it from affecting later runs.
                File.Delete(settings);
            }
        }

        [Fact]
        public void PerformanceCounters_OpenRegisteredCategoryAndMoveWhenSigning()
        {
            TestData.RegisterCounters();
            var messages = TestData.Record(PerformanceCounterServices.initializeCounters);
            Assert.Contains("contadores de performance inicializados com sucesso", messages);

            string signed;
            NFeUtils.signDocumentBatch(Batch, out signed, TestData.Certificate.SerialNumber, "NFe", "infNFe");
            // Signing the two-NFe batch must leave the documents-per-batch counter at 2, read
            // through a read-only instance.
            using (PerformanceCounter documents = new PerformanceCounter("DocFiscalServices - Contoso", "Documentos por lote", true))
                Assert.Equal(2, documents.RawValue);
        }

        [Fact]
        public void WriteMessage_ReachesEveryListener()
        {
            int calls = 0;
            // first counts only if every argument arrives unchanged, so a total of 2 proves both
            // listeners ran and the values passed intact.
            STDout.onWriteMessageHandler first = (m, t, a, c, e) => { if (m == "olá" && t == MessageTypes.Warning && c == "Blue" && e) calls++; };
            STDout.onWriteMessageHandler second = (m, t, a, c, e) => calls++;
            STDout.onWriteMessage += first;
            STDout.onWriteMessage += second;
            try
            {
                STDout.WriteMessage("olá", MessageTypes.Warning, null, "Blue", true);
            }
            finally
            {
                // Both handlers are removed even if WriteMessage throws, since the event is static
                // and would otherwise reach later tests.
                STDout.onWriteMessage -= first;
                STDout.onWriteMessage -= second;
            }
            Assert.Equal(2, calls);
        }
    }
}
