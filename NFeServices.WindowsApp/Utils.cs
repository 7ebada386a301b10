/*
 * Returns the first IPv4 address that DNS resolution of the local host name yields, skipping IPv6
 * entries, or an empty string when no IPv4 address is listed.
 */
using System.Net;
using System.Net.Sockets;

namespace NFeServices.WindowsApp
{
    internal static class Utils
    {
        public static string detectIPAddress()
        {
            IPHostEntry host;
            string localIP = "";
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP = ip.ToString();
                    break;
                }
            }
            return localIP;
        }
    }
}
