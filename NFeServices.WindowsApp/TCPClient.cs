/*
 * Sends one text command per TCP connection to a fixed IPv4 endpoint and returns the reply as a
 * string. Every command ends with "<EOF>". In the default SafeBytes format, both directions carry
 * UTF-8 bytes written as dot-separated decimal numbers in ASCII; getUTF8BytesString produces these
 * and translateReceivedData reverses them. Any other format sends and reads plain UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using NFeServices.Application;

namespace NFeServices.WindowsApp
{
    public class TCPClient
    {
        private IPEndPoint remoteAddress { get; set; }

        public TCPClient(string ip, int port)
        {
            // IPAddress.Parse throws FormatException on a malformed address, so a bad address
            // fails at construction rather than on the first request.
            this.remoteAddress = new IPEndPoint(IPAddress.Parse(ip), port);
        }

        public object SendRequest(string command, MessageFormats format)
        {
            if (!command.EndsWith("<EOF>"))
                command += "<EOF>";

            Encoding encoder = format == MessageFormats.SafeBytes ? Encoding.ASCII : Encoding.UTF8;

            try
            {
                Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sender.Connect(this.remoteAddress);

                // In SafeBytes the appended "<EOF>" is encoded too, so "A<EOF>" is sent as
                // "65.60.69.79.70.62.".
                byte[] msgToSend = format == MessageFormats.SafeBytes ? encoder.GetBytes(this.getUTF8BytesString(command)) : encoder.GetBytes(command);

                sender.Send(msgToSend);

                List<byte> msgReceived = new List<byte>();

                int length = 0;

                byte[] buffer;

                do
                {
                    buffer = new byte[1024];
                    // Receive returns 0 only when the server closes its side, which ends the loop,
                    // so the server must close the connection after replying or this call blocks.
                    length = sender.Receive(buffer);
                    // A short read keeps only the nonzero bytes, which drops the unused tail of
                    // the 1024-byte buffer; a full read is kept whole.
                    if (length < buffer.Length)
                    {
                        msgReceived.AddRange(buffer.ToList().FindAll(b => b > 0));
                    }
                    else
                        msgReceived.AddRange(buffer);
                } while (length > 0);
                string result = format == MessageFormats.SafeBytes ? translateReceivedData(encoder.GetString(msgReceived.ToArray(), 0, msgReceived.Count)) : (encoder.GetString(msgReceived.ToArray(), 0, msgReceived.Count));
                sender.Shutdown(SocketShutdown.Both);
                sender.Close();
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Defaults to the SafeBytes number encoding.
        /// </summary>
        public object SendRequest(string command)
        {
            return this.SendRequest(command, MessageFormats.SafeBytes);
        }

        private string getUTF8BytesString(string mensagem)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(mensagem);
            StringBuilder sb = new StringBuilder();

            foreach (byte b in bytes)
                sb.Append(b.ToString()).Append(".");

            return sb.ToString();
        }

        private static string translateReceivedData(string data)
        {
            // For example, "104.105.<EOF>" splits into "104", "105" and "<EOF>". The marker and
            // empty pieces are skipped, and the remaining bytes decode to "hi". Any other
            // non-numeric piece makes byte.Parse throw.
            string[] byteChars = data.Split('.');

            List<byte> bytes = new List<byte>();
            foreach (string b in byteChars)
                if (b != "<EOF>" && b != "")
                {
                    bytes.Add(byte.Parse(b));
                }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
