/*
 * Runs a TCP listener whose accept loop lives on a background thread and hands each accepted
 * socket to the thread pool. handleRequest reads until an end marker, takes the reply format from
 * the marker that ended the request, answers GET_SERVICE_VERSION or an error text, and then closes
 * the socket. restartService stops the stored listener, which ends its accept loop, before
 * launching a new one. The ActiveThreads counter counts the requests in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NFeServices.Application
{
    /// <summary>
    /// The TCP service: one text command per connection, ended by "&lt;EOF&gt;" (Bytes) or by its
    /// SafeBytes form, each UTF-8 byte as a decimal and a dot; the answer goes back in the request's
    /// format and the service then closes the connection.
    /// </summary>
    public static class Service
    {
        private const string EOF = "<EOF>";
        private const string SafeBytesEOF = "60.69.79.70.62.";

        private static TcpListener listener;

        public static void launch(string ip, int port)
        {
            PerformanceCounterServices.initializeCounters();

            TcpListener newListener = new TcpListener(IPAddress.Parse(ip), port);
            newListener.Start();
            listener = newListener;

            // The thread is given the new listener itself rather than the field, so it keeps
            // watching the listener whose Stop must end it; being a background thread, it does not
            // keep the process alive.
            Thread acceptThread = new Thread(() => acceptConnections(newListener));
            acceptThread.IsBackground = true;
            acceptThread.Start();

            STDout.WriteMessage(string.Format("serviço ouvindo em {0}:{1}", ip, port));
        }

        public static void restartService(string ip, int port)
        {
            if (listener != null)
            {
                listener.Stop();
                listener = null;
                STDout.WriteMessage("serviço parado, reiniciando...");
            }
            launch(ip, port);
        }

        public static string getServiceVersion()
        {
            return "V." + typeof(Service).Assembly.GetName().Version.ToString(4);
        }

        private static void acceptConnections(TcpListener server)
        {
            try
            {
                while (true)
                {
                    Socket client = server.AcceptSocket();
                    // client is declared inside the loop, so each queued work item gets its own
                    // socket.
                    ThreadPool.QueueUserWorkItem(state => handleRequest(client));
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private static void handleRequest(Socket client)
        {
            PerformanceCounterServices.IncrementValue(PerformanceCounterServices.ValuePerformanceCounters.ActiveThreads);
            try
            {
                MemoryStream received = new MemoryStream();
                byte[] buffer = new byte[1024];
                string request = "";
                // The whole buffer is decoded again after every read, so a UTF-8 character split
                // across two Receive calls still comes out right; a zero-length read means the
                // peer closed without sending a marker.
                while (!request.EndsWith(EOF) && !request.EndsWith(SafeBytesEOF))
                {
                    int length = client.Receive(buffer);
                    if (length == 0)
                        break;
                    received.Write(buffer, 0, length);
                    request = Encoding.UTF8.GetString(received.ToArray());
                }

                // A request that ends with neither marker is taken as SafeBytes; text that is not
                // dot-separated decimals then makes byte.Parse throw, and the catch below logs it.
                MessageFormats format = request.EndsWith(EOF) ? MessageFormats.Bytes : MessageFormats.SafeBytes;
                if (format == MessageFormats.SafeBytes)
                    request = fromSafeBytes(request);
                // In SafeBytes mode the marker has already been decoded into "<EOF>", so this one
                // Replace strips it in both formats.
                string command = request.Replace(EOF, "").Trim();

                string answer;
                if (command == "GET_SERVICE_VERSION")
                {
                    STDout.WriteMessage(Properties.Resources.GET_SERVICE_VERSIONFriendlyName, MessageTypes.InternalEvent);
                    answer = getServiceVersion();
                }
                else
                {
                    answer = "ERRO: comando desconhecido: " + command;
                    STDout.WriteMessage(answer, MessageTypes.Warning);
                }

                // The SafeBytes reply holds only digits and dots, so ASCII is enough; for example
                // "V.1" goes out as "86.46.49.".
                client.Send(format == MessageFormats.SafeBytes ? Encoding.ASCII.GetBytes(toSafeBytes(answer)) : Encoding.UTF8.GetBytes(answer));
                client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex)
            {
                STDout.WriteMessage("Falha atendendo a requisição: " + ex.Message, MessageTypes.InternalException);
            }
            finally
            {
                client.Close();
                PerformanceCounterServices.DecrementValue(PerformanceCounterServices.ValuePerformanceCounters.ActiveThreads);
            }
        }

        private static string toSafeBytes(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(text))
                sb.Append(b).Append('.');
            return sb.ToString();
        }

        private static string fromSafeBytes(string data)
        {
            List<byte> bytes = new List<byte>();
            // The trailing dot leaves one empty piece at the end, which is skipped.
            foreach (string b in data.Split('.'))
                if (b != "")
                    bytes.Add(byte.Parse(b));
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
