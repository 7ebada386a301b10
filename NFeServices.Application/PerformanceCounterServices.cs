/*
 * Writes application metrics to Windows performance counters in one custom category.
 * initializeCounters must run first: it binds writable counters to existing counter names and
 * zeroes them, and IncrementValue and DecrementValue act only after every step of it has
 * succeeded. Before that, or after a failed initialization, both calls do nothing. Callers raise a
 * counter when work starts and lower it when the work ends, and the lowering runs on a new thread
 * after a 2-second pause. Errors are logged through STDout and are not thrown to the caller.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace NFeServices.Application
{
    public static class PerformanceCounterServices
    {
        #region Number Documents

        /// <summary>
        /// Null until initializeCounters assigns it, like every other counter here.
        /// </summary>
        private static PerformanceCounter SignedDocuments { get; set; }
        private static PerformanceCounter SendRequests { get; set; }

        private static PerformanceCounter SignDocumentsFail { get; set; }
        private static PerformanceCounter DocumentsTransmitFail { get; set; }

        #endregion

        #region Time / Duration

        /// <summary>
        /// ActiveThreads is a running count; the Duration counters are used as gauges whose raw
        /// value is overwritten rather than added to.
        /// </summary>
        private static PerformanceCounter ActiveThreads { get; set; }
        private static PerformanceCounter TransmitDurationWithoutPrepare { get; set; }
        private static PerformanceCounter TransmitDurationWithoutPrepareBase { get; set; }
        private static PerformanceCounter TransmitDurationWithPrepare { get; set; }
        private static PerformanceCounter SignDocumentDuration { get; set; }

        #endregion

        #region Batch

        private static PerformanceCounter CountDocumentsBatch { get; set; }
        private static PerformanceCounter ProcessedDocumentsBatch { get; set; }
        private static PerformanceCounter BatchCount { get; set; }

        #endregion

        /// <summary>
        /// Set only at the end of a fully successful initializeCounters, and checked by every
        /// increment and decrement.
        /// </summary>
        private static bool initialized;

        public static void initializeCounters()
        {
            try
            {
                // The category must already be registered with these exact counter names;
                // otherwise construction or the first write throws, and the catch below leaves
                // initialized false.
                string category = @"DocFiscalServices - Contoso";

                STDout.WriteMessage("Inicializando os contadores de performance", MessageTypes.InternalEvent);

                #region Doc Counters

                SignedDocuments = new PerformanceCounter(category, "Assinatura de documentos", false);
                SendRequests = new PerformanceCounter(category, "Envios SEFAZ", false);

                #endregion

                #region Fail Counters

                SignDocumentsFail = new PerformanceCounter(category, "Falhas em assinatura de documentos", false);
                DocumentsTransmitFail = new PerformanceCounter(category, "Falhas na transmissão de documentos", false);

                #endregion

                #region Time Counters

                ActiveThreads = new PerformanceCounter(category, "Requisições ativas", false);
                SignDocumentDuration = new PerformanceCounter(category, "Duração de assinatura de documentos", false);
                TransmitDurationWithoutPrepare = new PerformanceCounter(category, "Duração do envio de documentos excluindo preparação", false);
                TransmitDurationWithPrepare = new PerformanceCounter(category, "Duração do envio de documentos incluindo preparação", false);

                #endregion

                #region Batch Counters

                CountDocumentsBatch = new PerformanceCounter(category, "Documentos por lote", false);
                ProcessedDocumentsBatch = new PerformanceCounter(category, "Documentos processados por lote", false);
                BatchCount = new PerformanceCounter(category, "Quantidade de lotes em processamento", false);

                #endregion

                #region Init Counters

                // Starts every counter at zero so values left in the counters by an earlier run do
                // not carry over.
                SignedDocuments.RawValue = 0;
                SendRequests.RawValue = 0;
                SignDocumentsFail.RawValue = 0;
                DocumentsTransmitFail.RawValue = 0;
                ActiveThreads.RawValue = 0;
                SignDocumentDuration.RawValue = 0;
                TransmitDurationWithoutPrepare.RawValue = 0;
                TransmitDurationWithPrepare.RawValue = 0;
                CountDocumentsBatch.RawValue = 0;
                ProcessedDocumentsBatch.RawValue = 0;
                BatchCount.RawValue = 0;

                #endregion

                STDout.WriteMessage("contadores de performance inicializados com sucesso", MessageTypes.InternalEvent);

                initialized = true;
            }
            catch (Exception ex)
            {
                // The failure is only logged, and the program carries on with the counters
                // disabled.
                STDout.WriteMessage("Falha na inicialização dos contadores de performance: " + ex.Message, MessageTypes.InternalException);
            }
        }

        /// <summary>
        /// Runs synchronously. Counting counters grow by value, which defaults to 1. The Duration
        /// counters have their raw value replaced instead: SignDocumentDuration with 35 shows 35
        /// until something overwrites it.
        /// </summary>
        public static void IncrementValue(ValuePerformanceCounters counter, long value = 1)
        {
            if (initialized)
            {
                try
                {
                    switch (counter)
                    {
                        case ValuePerformanceCounters.SignedDocuments:
                            SignedDocuments.IncrementBy(value);
                            break;
                        case ValuePerformanceCounters.SendRequests:
                            SendRequests.IncrementBy(value);
                            break;
                        case ValuePerformanceCounters.SignDocumentsFail:
                            SignDocumentsFail.IncrementBy(value);
                            break;
                        case ValuePerformanceCounters.DocumentsTransmitFail:
                            DocumentsTransmitFail.IncrementBy(value);
                            break;
                        case ValuePerformanceCounters.ActiveThreads:
                            ActiveThreads.IncrementBy(value);
                            break;
                        case ValuePerformanceCounters.ProcessedDocumentsBatch:
                            ProcessedDocumentsBatch.IncrementBy(value);
                            break;
                        case ValuePerformanceCounters.CountDocumentsBatch:
                            CountDocumentsBatch.IncrementBy(value);
                            break;
                        case ValuePerformanceCounters.TransmitDurationWithoutPrepare:
                            TransmitDurationWithoutPrepare.RawValue = value;
                            break;
                        case ValuePerformanceCounters.TransmitDurationWithPrepare:
                            TransmitDurationWithPrepare.RawValue = value;
                            break;
                        case ValuePerformanceCounters.SignDocumentDuration:
                            SignDocumentDuration.RawValue = value;
                            break;
                        case ValuePerformanceCounters.BatchCount:
                            BatchCount.IncrementBy(value);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    STDout.WriteMessage(string.Format("Falha na incrementação do valor {0} para o contador {1}: {2}", value, counter, ex.ToString()), MessageTypes.InternalException);
                }
            }
        }

        /// <summary>
        /// The default value of 0 matters. Counting counters other than the two batch ones drop by
        /// exactly 1 and ignore value. The two batch counters drop by value, so leaving it out
        /// subtracts nothing. The Duration counters are set to value, so the default resets them to
        /// 0.
        /// </summary>
        public static void DecrementValue(ValuePerformanceCounters counter, long value = 0)
        {
            if (initialized)
            {
                // Each call starts its own foreground thread, which can keep the process alive
                // through the 2-second sleep; the lambda captures counter and value.
                ThreadStart threadStart = new ThreadStart(() =>
                {
                    // Delays the change by 2 seconds, so a raise followed at once by a lower still
                    // shows briefly. For example, BatchCount goes from 0 to 1 and returns to 0 two
                    // seconds after the batch ends.
                    Thread.Sleep(2000);
                    try
                    {
                        switch (counter)
                        {
                            case ValuePerformanceCounters.SignedDocuments:
                                SignedDocuments.Decrement();
                                break;
                            case ValuePerformanceCounters.SendRequests:
                                SendRequests.Decrement();
                                break;
                            case ValuePerformanceCounters.SignDocumentsFail:
                                SignDocumentsFail.Decrement();
                                break;
                            case ValuePerformanceCounters.DocumentsTransmitFail:
                                DocumentsTransmitFail.Decrement();
                                break;
                            case ValuePerformanceCounters.ActiveThreads:
                                ActiveThreads.Decrement();
                                break;
                            case ValuePerformanceCounters.BatchCount:
                                BatchCount.Decrement();
                                break;
                            case ValuePerformanceCounters.CountDocumentsBatch:
                                CountDocumentsBatch.IncrementBy(-value);
                                break;
                            case ValuePerformanceCounters.TransmitDurationWithoutPrepare:
                                TransmitDurationWithoutPrepare.RawValue = value;
                                break;
                            case ValuePerformanceCounters.TransmitDurationWithPrepare:
                                TransmitDurationWithPrepare.RawValue = value;
                                break;
                            case ValuePerformanceCounters.SignDocumentDuration:
                                SignDocumentDuration.RawValue = value;
                                break;
                            case ValuePerformanceCounters.ProcessedDocumentsBatch:
                                ProcessedDocumentsBatch.IncrementBy(-value);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions on this thread are logged here; none reach the caller, which
                        // has already returned.
                        STDout.WriteMessage(string.Format("Falha na decrementação do contador {0}: {1}", counter, ex.ToString()), MessageTypes.InternalException);
                    }
                });
                Thread counterDecrementThread = new Thread(threadStart);
                counterDecrementThread.Start();
            }
        }

        /// <summary>
        /// Identifies the counter to change; each member maps to the property of the same name in
        /// both switches.
        /// </summary>
        public enum ValuePerformanceCounters
        {
            SignedDocuments,
            SendRequests,
            SignDocumentsFail,
            DocumentsTransmitFail,
            ActiveThreads,
            TransmitDurationWithoutPrepare,
            TransmitDurationWithPrepare,
            SignDocumentDuration,
            CountDocumentsBatch,
            ProcessedDocumentsBatch,
            BatchCount
        }
    }
}
