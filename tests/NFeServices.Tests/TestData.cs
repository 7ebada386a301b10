/*
 * Helpers shared by the tests: a certificate loaded and cached once, unique temporary folders, a
 * recorder of STDout messages, and registration of the counter category the counter test reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using NFeServices.Application;

namespace NFeServices.Tests
{
    /// <summary>
    /// Shared test data: the PFX handed to NFeUtils' own cache once per run, fresh folders, and a
    /// recorder of STDout messages.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// Static readonly, so the file is loaded and the certificate registered only once per run;
        /// registering the same serial number again would throw.
        /// </summary>
        internal static readonly X509Certificate2 Certificate = load();

        private static X509Certificate2 load()
        {
            X509Certificate2 cert = NFeUtils.loadCertificateFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "test.pfx"), "senha");
            NFeUtils.addCertificateToInternalStore(cert.SerialNumber, cert);
            return cert;
        }

        internal static string NewFolder()
        {
            // A GUID in "N" format (32 hex digits) gives a new folder under the temp path on every
            // call.
            string folder = Path.Combine(Path.GetTempPath(), "nfetests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static List<string> Record(Action action, params MessageTypes[] kinds)
        {
            List<string> messages = new List<string>();
            // With no kinds given every message is kept; the lock guards the list because messages
            // may arrive from other threads.
            STDout.onWriteMessageHandler handler = (m, t, a, c, e) =>
            {
                lock (messages)
                    if (kinds.Length == 0 || Array.IndexOf(kinds, t) >= 0) messages.Add(m);
            };
            STDout.onWriteMessage += handler;
            // The handler is removed even when the action throws, so later tests do not keep
            // recording.
            try { action(); }
            finally { STDout.onWriteMessage -= handler; }
            return messages;
        }

        /// <summary>
        /// Registers the counter category as the console does on its first run.
        /// </summary>
        internal static void RegisterCounters()
        {
            const string category = "DocFiscalServices - Contoso";
            // PerformanceCounterCategory.Create fails for an existing category, so a category
            // already present is left as it is.
            if (PerformanceCounterCategory.Exists(category)) return;
            CounterCreationDataCollection counters = new CounterCreationDataCollection();
            foreach (string name in new[] { "Assinatura de documentos", "Envios SEFAZ", "Falhas em assinatura de documentos",
                "Falhas na transmissão de documentos", "Requisições ativas", "Duração de assinatura de documentos",
                "Duração do envio de documentos excluindo preparação", "Duração do envio de documentos incluindo preparação",
                "Documentos por lote", "Documentos processados por lote", "Quantidade de lotes em processamento" })
                counters.Add(new CounterCreationData(name, name, PerformanceCounterType.NumberOfItems64));
            // All eleven counters are created as 64-bit item counts in a single-instance category.
            PerformanceCounterCategory.Create(category, category, PerformanceCounterCategoryType.SingleInstance, counters);
        }
    }
}
