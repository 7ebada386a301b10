using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System;

namespace NFeServices.Application
{
    public class ProxyConfigurations
    {
        public ProxyModes ProxyMode { get; set; }

        public string Address { get; set; }

        public int Port { get; set; }

        public bool UseProxyForLocalAddress { get; set; }

        public bool RequiresAuthentication { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public void Save()
        {
            try
            {
                string executablePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                string destFile = Path.Combine(executablePath, "proxy.settings");

                XmlSerializer ser = new XmlSerializer(typeof(ProxyConfigurations));

                using (XmlWriter writer = XmlWriter.Create(destFile))
                {
                    ser.Serialize(writer, this);
                    writer.Close();
                }

                WebServicesUtil.loadProxyConfig();
            }
            catch (Exception ex)
            {
                throw;
            }

        }
    }
}
