/*
 * Checks whether a certificate can be opened for signing. It reloads the certificate by serial
 * number, logs an X.509 chain check, then signs a small fixed XML document and counts the
 * certificate as opened when a Signature element appears. Each step is logged to STDout, and the
 * final outcome also goes to an optional callback as Info, Warning or Error. OpenCertificateAsync
 * starts the same check through a delegate's BeginInvoke so the caller does not wait for it, and
 * getPersonalCertificateList supplies the picker window's list from NFeUtils.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Xml;
using NFeServices.Application;

namespace NFeServices.WindowsApp
{
    internal static class CertificateHandlingManager
    {
        /// <summary>
        /// A null certificate makes this return without logging or calling the handler. Otherwise
        /// the handler gets exactly one result message, whichever step fails.
        /// </summary>
        internal static void OpenCertificate(X509Certificate2 cert, OpenCertificateAsyncMessagesHandler messagesHandler = null)
        {
            if (cert != null)
            {
                string serialNumber = cert.SerialNumber;
                // The display name is computed before the try blocks so every later message,
                // including failure messages, can name the certificate.
                string certName = getCertName(cert);
                try
                {
                    STDout.WriteMessage(string.Format("abrindo o certificado {0}(SN:{1})  ", certName, serialNumber),
                        Application.MessageTypes.InternalEvent, null, null, false);

                    // The checks below use the instance NFeUtils resolves from the serial number,
                    // not the object passed in.
                    X509Certificate2 localCert = NFeUtils.loadCertificateFromSerialNumber(serialNumber, true);

                    // tenta validar a cadeia antes de abri-lo
                    try
                    {
                        STDout.WriteMessage("efetuando validação de cadeia X.509 para " + certName,
                            Application.MessageTypes.InternalEvent, null, null, false);

                        // The chain result is only logged. A false result or an exception from
                        // Verify does not stop the signing test that follows.
                        string chainValidationText = localCert.Verify() ? "cadeia X.509 VALIDADA para {0}" : "cadeia X.509 NÃO VALIDADA {0}";
                        STDout.WriteMessage(string.Format(chainValidationText, certName), 
                            Application.MessageTypes.InternalEvent, null, null, false);
                    }
                    catch (Exception ex)
                    {
                        STDout.WriteMessage(string.Format("Falha na validação da cadeia X.509 para{0}: \n{1}", certName, ex.Message),
                            Application.MessageTypes.InternalEvent, null, null, false);
                    }


                    try
                    {
                        // Fixed sample document whose only role is to give the signing call an
                        // element with an Id attribute and some content to sign.
                        string xml = "<Root><idElement Id=\"UID43150311222333000181555000000000561211009030\"/><bodyElement>body</bodyElement></Root>";
                        XmlDocument doc = new XmlDocument();
                        // XML signatures are computed over the exact text, so whitespace is kept
                        // as loaded rather than normalised.
                        doc.PreserveWhitespace = true;
                        doc.LoadXml(xml);
                        XmlNode element = doc.GetElementsByTagName("Root")[0];

                        STDout.WriteMessage("abrindo certificado " + certName,
                            Application.MessageTypes.InternalEvent, null, null, false);

                        // signXmlElement receives the root element, the reloaded certificate and
                        // the tag name idElement.
                        NFeUtils.signXmlElement(element as XmlElement, localCert, "idElement");

                        // Success is judged only by a Signature element existing anywhere in the
                        // document, matched by tag name. A call that returns without adding one
                        // leads to the Warning branch.
                        if (doc.GetElementsByTagName("Signature").Count > 0)
                        {
                            string resultMessage = string.Format("o certificado {0} foi aberto com sucesso", certName);
                            STDout.WriteMessage(resultMessage, Application.MessageTypes.InternalEvent, null, null, false);
                            outputMessage(resultMessage, OpenCertificateAsyncMessagesHandlerMessageTypes.Info, messagesHandler);
                        }
                        else
                        {
                            string resultMessage = string.Format("não foi possível determinar a abertura do certificado {0}", certName);
                            STDout.WriteMessage(resultMessage, Application.MessageTypes.InternalEvent, null, null, false);
                            outputMessage(resultMessage, OpenCertificateAsyncMessagesHandlerMessageTypes.Warning, messagesHandler);
                        }
                    }
                    catch (Exception ex)
                    {
                        string resultMessage = string.Format("Falha na abertura do certificado {0}: {1}", certName, ex.Message);
                        // Messages with this prefix already describe the signing failure, so they
                        // are shown as "[name] - message" instead of being wrapped a second time.
                        if (ex.Message.StartsWith("falha na assinatura do documento:") == true)
                        {
                            resultMessage = string.Format("[{0}] - {1}", certName, ex.Message);
                        }
                        // This failure is logged as Critical but reported to the handler as a
                        // Warning. Only the outer catch reports Error.
                        STDout.WriteMessage(resultMessage, Application.MessageTypes.Critical, null, null, false);
                        outputMessage(resultMessage, OpenCertificateAsyncMessagesHandlerMessageTypes.Warning, messagesHandler);
                    }
                }
                catch (Exception ex)
                {
                    // Reached when loading the certificate or writing an early log message throws.
                    // The same text goes to the log and, as an Error, to the handler.
                    STDout.WriteMessage(string.Format("Erro carregando o certificado {0}: {1}", certName, ex.Message),
                         Application.MessageTypes.Critical, null, null, false);
                    outputMessage(string.Format("Erro carregando o certificado {0}: {1}", certName, ex.Message), 
                        OpenCertificateAsyncMessagesHandlerMessageTypes.Error, messagesHandler);
                }
            }
        }

        /// <summary>
        /// Uses FriendlyName unless it is null, empty or only spaces, in which case it falls back
        /// to the Subject distinguished name.
        /// </summary>
        private static string getCertName(X509Certificate2 cert)
        {
            if (cert.FriendlyName != null && cert.FriendlyName.Trim() != "")
                return cert.FriendlyName;
            else
                return cert.Subject;
        }

        /// <summary>
        /// Returns at once. The outcome reaches the caller only through messagesHandler, and no
        /// completion callback or state is passed to BeginInvoke.
        /// </summary>
        internal static void OpenCertificateAsync(X509Certificate2 cert, OpenCertificateAsyncMessagesHandler messagesHandler)
        {
            STDout.generalPurposeDelegate del = new STDout.generalPurposeDelegate(() =>
            {
                OpenCertificate(cert, messagesHandler);
            });
            del.BeginInvoke(null, null);
        }

        /// <summary>
        /// Callback that receives the human-readable result and its severity. It is called at most
        /// once per OpenCertificate call.
        /// </summary>
        internal delegate void OpenCertificateAsyncMessagesHandler(string message, OpenCertificateAsyncMessagesHandlerMessageTypes messageType);
        internal enum OpenCertificateAsyncMessagesHandlerMessageTypes
        {
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// Pass-through to NFeUtils. The flag is forwarded unchanged and decides whether expired
        /// certificates are included.
        /// </summary>
        internal static X509Certificate2Collection getPersonalCertificateList(bool getOutDatedCertificates)
        {
            return NFeUtils.getCertificateList(getOutDatedCertificates);
        }

        /// <summary>
        /// A null handler is allowed, and messages then appear only in the STDout log.
        /// </summary>
        private static void outputMessage(string message, OpenCertificateAsyncMessagesHandlerMessageTypes messageType, OpenCertificateAsyncMessagesHandler handler)
        {
            if (handler != null)
            {
                handler(message, messageType);
            }
        }
    }
}
