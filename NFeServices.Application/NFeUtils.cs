/*
 * Signs XML documents with X.509 certificates taken from the current user's personal certificate
 * store or from a file. Certificates looked up by serial number are cached in a static dictionary,
 * which addCertificateToInternalStore can also fill. signDocumentBatch parses the whole document,
 * signs every element with the given tag through signXmlElement or signXmlElementGen, and returns
 * the modified document as a string. Around each step it raises counters in
 * PerformanceCounterServices and lowers them afterwards. Certificate lookup and signing failures
 * surface as exceptions whose message starts with "ERRO_CERT:".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.IO;
using System.Diagnostics;

namespace NFeServices.Application
{

    public static class NFeUtils
    {

        /// <summary>
        /// Cache from serial number, or any key passed to addCertificateToInternalStore, to
        /// certificate. It is created lazily and shared by every caller.
        /// </summary>
        private static Dictionary<string, X509Certificate2> _certificates;

        /// <summary>
        /// Carrega o certificado a partir do número de série dele
        /// </summary>
        /// <param name="serialNumber">Número de série do certificado</param>
        public static X509Certificate2 loadCertificateFromSerialNumber(string serialNumber, bool throwExceptionIfNull = true)
        {
            X509Certificate2 certificate = null;
            if (_certificates == null)
                _certificates = new Dictionary<string, X509Certificate2>();
            // A linear scan for an exact, case-sensitive key match; a hit returns without opening
            // the store.
            var certs = _certificates.Where(filter => filter.Key == serialNumber).ToArray();
            if (certs.Count() > 0)
            {
                certificate = certs[0].Value;
                return certificate;
            }

            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly makes Open fail rather than create a missing store, and the
                // catch below rewraps that failure.
                store.Open(OpenFlags.OpenExistingOnly);

                // validOnly is false, so expired or untrusted certificates with this serial number
                // are returned too.
                X509Certificate2Collection certificates = store.Certificates.Find(
                    X509FindType.FindBySerialNumber, serialNumber, false);

                // With no match the method returns null and caches nothing, so each later call for
                // this serial number searches the store again.
                if (certificates.Count == 0)
                {
                    store.Close();
                    return null;
                }

                // Only the first match is used and cached, and later calls for the same serial
                // number return this same instance.
                certificate = certificates[0];
                _certificates.Add(serialNumber, certificate);

                store.Close();

                if (certificate == null)
                    if (throwExceptionIfNull)
                        throw new Exception("ERRO_CERT: Não foi possível carregar o certificado");
                return certificate;
            }
            catch (Exception e)
            {
                // Adds the "ERRO_CERT:" prefix unless the message already has it, so callers see a
                // single prefix whatever failed during the lookup.
                if(!e.Message.StartsWith("ERRO_CERT:"))
                     throw new Exception("ERRO_CERT: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Carrega o certificado a partir de um arquivo local
        /// </summary>
        /// <param name="certifiedPath">Caminho do certificado</param>
        /// <param name="password">Senha de acesso</param>
        public static X509Certificate2 loadCertificateFromFile(string certifiedPath, string password)
        {
            X509Certificate2 certificate;

            // A missing file gives null rather than an exception. A wrong password or an
            // unreadable file throws from the constructor, and that exception is passed on
            // unchanged.
            if (System.IO.File.Exists(certifiedPath))
            {
                try
                {
                    certificate = new X509Certificate2(certifiedPath, password);
                }
                catch (Exception e)
                {
                    throw;
                }
            }
            else
            {
                return null;
            }

            return certificate;
        }

        /// <summary>
        /// Assina todos os xmls existentes nas tags searchTag de um documento passado
        /// </summary>
        /// <param name="originalDocument">Xml inteiro com todas as nfes ex: definido como EnviNFe</param>
        /// <param name="signedDocument">Saida da string assinada</param>
        /// <param name="serialNumber">Número de série do certificado</param>
        /// <param name="searchTag">TAG pai do xml a ser assinado</param>
        /// <param name="identTag">Tag contendo o IDE da nota</param>
        public static void signDocumentBatch(string originalDocument, out string signedDocument, string serialNumber, string searchTag, string identTag, bool useGenericService = false)
        {
            // Both counts are kept outside the try so the finally block subtracts exactly what was
            // added, even if signing stops midway. For example, with 10 elements and a failure on
            // the 4th, processed is 3, and the finally block subtracts 3 from
            // ProcessedDocumentsBatch and 10 from CountDocumentsBatch.
            Int32 totalCount = 0;
            Int32 processed = 0;
            try
            {
                // Loads the certificate once for the whole batch, taking it from the cache when it
                // was loaded before.
                X509Certificate2 cert = loadCertificateFromSerialNumber(serialNumber, true);

                // Whitespace is preserved so the text that gets signed is exactly the text
                // returned in OuterXml.
                XmlDocument doc = ParseXML(originalDocument); //carrega o conteúdo do o xml que será assinado

                // Every element with this tag name anywhere in the document is signed, and each
                // one gets its own Signature element.
                var xmlNodesList = doc.GetElementsByTagName(searchTag); // lista os nodos que serão assinados
                totalCount = xmlNodesList.Count;

                PerformanceCounterServices.IncrementValue(PerformanceCounterServices.ValuePerformanceCounters.CountDocumentsBatch, totalCount);
                PerformanceCounterServices.IncrementValue(PerformanceCounterServices.ValuePerformanceCounters.BatchCount);

                foreach (XmlNode item in xmlNodesList)
                {
                    var signDurationStopwatch = Stopwatch.StartNew();
                    // identTag is a tag name for signXmlElement but an XPath for
                    // signXmlElementGen, so its form must match the chosen path.
                    if (useGenericService)
                    {
                        signXmlElementGen(item as XmlElement, cert, identTag); // assinar o xml
                    }
                    else
                    {
                        signXmlElement(item as XmlElement, cert, identTag); // assinar o xml
                    }
                    signDurationStopwatch.Stop();
                    // The elapsed milliseconds become the raw value of the SignDocumentDuration
                    // gauge, and the decrement call that follows, with its default value 0, resets
                    // the gauge to zero about 2 seconds later.
                    PerformanceCounterServices.IncrementValue(PerformanceCounterServices.ValuePerformanceCounters.SignDocumentDuration, signDurationStopwatch.ElapsedMilliseconds);
                    PerformanceCounterServices.DecrementValue(PerformanceCounterServices.ValuePerformanceCounters.SignDocumentDuration);
                    PerformanceCounterServices.IncrementValue(PerformanceCounterServices.ValuePerformanceCounters.ProcessedDocumentsBatch);
                    processed++;
                }

                // Assigned only on success; on any exception the caller receives the exception and
                // no output.
                signedDocument = doc.OuterXml; // passar o resultado para a string de saida
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                PerformanceCounterServices.DecrementValue(PerformanceCounterServices.ValuePerformanceCounters.ProcessedDocumentsBatch, processed);
                PerformanceCounterServices.DecrementValue(PerformanceCounterServices.ValuePerformanceCounters.CountDocumentsBatch, totalCount);
                PerformanceCounterServices.DecrementValue(PerformanceCounterServices.ValuePerformanceCounters.BatchCount);
            }
        }

        /// <summary>
        /// Assina um elemento do xml passado no parametro xmlElement 
        /// </summary>
        /// <param name="xmlElement">Tag a ser assinada no padrão Sefaz</param>
        /// <param name="certificate">Certificado usado na assinatura</param>
        public static void signXmlElement(XmlElement xmlElement, X509Certificate2 certificate, string identificationTag)
        {
            try
            {
                // Raised when a signature starts and lowered after it succeeds; a failure raises
                // SignDocumentsFail.
                PerformanceCounterServices.IncrementValue(PerformanceCounterServices.ValuePerformanceCounters.SignedDocuments);

                // The signature is computed in the context of this element's document, so the
                // reference below resolves to an Id inside it.
                SignedXml signedXml = new SignedXml(xmlElement);

                Reference reference       = new Reference();
                XmlDsigEnvelopedSignatureTransform transformFortaleceAssinatura = new XmlDsigEnvelopedSignatureTransform();
                XmlDsigC14NTransform transformCanonXML    = new XmlDsigC14NTransform();

                KeyInfo keyInfo = new KeyInfo();

                signedXml.SigningKey = certificate.PrivateKey;

                // Takes the Id attribute of the first descendant named identificationTag; the
                // element itself is not searched. For example, Id="A1" gives the URI "#A1". A
                // missing tag or Id attribute throws, and the catch below reports it.
                reference.Uri = "#" + xmlElement.GetElementsByTagName(identificationTag)[0].Attributes["Id"].Value;

                // The enveloped transform leaves the Signature element out of the digest, so
                // appending the signature does not change the signed content; C14N then
                // canonicalizes what remains.
                reference.AddTransform(transformFortaleceAssinatura    );
                reference.AddTransform(transformCanonXML               );

                signedXml.AddReference(reference);
                // Embeds the certificate in KeyInfo so the signature can be verified from the
                // document alone.
                keyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();

                XmlElement xmlDigitalSignature = signedXml.GetXml();
                // The signature node is imported into the owner document and appended as the last
                // child of the signed element.
                xmlElement.AppendChild(xmlElement.OwnerDocument.ImportNode(xmlDigitalSignature, true));
                PerformanceCounterServices.DecrementValue(PerformanceCounterServices.ValuePerformanceCounters.SignedDocuments);
            }
            catch (Exception e)
            {
                PerformanceCounterServices.IncrementValue(PerformanceCounterServices.ValuePerformanceCounters.SignDocumentsFail);
                // Rewraps every failure with the ERRO_CERT prefix, removes CRLF so the message
                // stays on one line, and keeps the original exception as InnerException.
                throw new Exception(@"ERRO_CERT: falha na assinatura do documento: " + e.Message.Replace("\r\n", ""), e);
            }

        }
        /// <summary>
        /// Produces the same enveloped signature as signXmlElement, but takes the reference Id from
        /// an XPath evaluated relative to xmlElement.
        /// </summary>
        public static void signXmlElementGen(XmlElement xmlElement, X509Certificate2 certificate, string referenceXPath)
        {
            try
            {
                PerformanceCounterServices.IncrementValue(PerformanceCounterServices.ValuePerformanceCounters.SignedDocuments);

                SignedXml signedXml = new SignedXml(xmlElement);

                Reference reference = new Reference();
                XmlDsigEnvelopedSignatureTransform transformFortaleceAssinatura = new XmlDsigEnvelopedSignatureTransform();
                XmlDsigC14NTransform transformCanonXML = new XmlDsigC14NTransform();

                KeyInfo keyInfo = new KeyInfo();

                signedXml.SigningKey = certificate.PrivateKey;

                reference.Uri = "#" + xmlElement.SelectSingleNode(referenceXPath).Value;

                reference.AddTransform(transformFortaleceAssinatura);
                reference.AddTransform(transformCanonXML);

                signedXml.AddReference(reference);
                keyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();

                XmlElement xmlDigitalSignature = signedXml.GetXml();
                xmlElement.AppendChild(xmlElement.OwnerDocument.ImportNode(xmlDigitalSignature, true));
                PerformanceCounterServices.DecrementValue(PerformanceCounterServices.ValuePerformanceCounters.SignedDocuments);
            }
            catch (Exception e)
            {
                PerformanceCounterServices.IncrementValue(PerformanceCounterServices.ValuePerformanceCounters.SignDocumentsFail);
                throw new Exception(@"ERRO_CERT: falha na assinatura do documento: " + e.Message.Replace("\r\n", ""), e);
            }

        }

        private static XmlDocument ParseXML(string xmlString)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.PreserveWhitespace = true;
                xDoc.LoadXml(xmlString);
                return xDoc;
            }
            catch (Exception e)
            {
                // This wrapper has no ERRO_CERT prefix, so malformed XML can be told apart from a
                // certificate or signing failure.
                throw new Exception(@"não foi possível carregar o documento xml: " + e.Message, e);
            }

        }

        public static X509Certificate2Collection getCertificateList()
        {
            // The parameterless overload returns only certificates that are currently valid.
            return getCertificateList(false);
        }

        public static X509Certificate2Collection getCertificateList(bool getOutdatedCertificates)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);

            X509Certificate2Collection certificates = null;
            // true returns the whole store unfiltered. false asks Find for certificates within
            // their validity period at DateTime.Now, and validOnly set to true also drops those
            // that fail validation.
            if (getOutdatedCertificates)
            {
                certificates = store.Certificates;
            }
            else
            {
                certificates = store.Certificates.Find(
                    X509FindType.FindByTimeValid, DateTime.Now, true);
            }
            return certificates;
        }

        /// <summary>
        /// Seeds the cache used by loadCertificateFromSerialNumber under any key. Dictionary.Add
        /// throws ArgumentException if the key is already present, including a key cached by an
        /// earlier lookup.
        /// </summary>
        public static void addCertificateToInternalStore(string key, X509Certificate2 cert)
        {
            if (_certificates == null)
                _certificates = new Dictionary<string, X509Certificate2>();
            _certificates.Add(key, cert);
        }
    }
}
