using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace NFeServices.Application
{
    public static class WebServicesUtil
    {
        /// <summary>
        /// Applies proxy.settings, written by ProxyConfigurations.Save next to the executable, to
        /// WebRequest.DefaultWebProxy; without the file, or in Default mode, the system's proxy is used.
        /// </summary>
        public static void loadProxyConfig()
        {
            string executablePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string configFile = Path.Combine(executablePath, "proxy.settings");

            ProxyConfigurations config = File.Exists(configFile) ? XDocument.Load(configFile).toObject<ProxyConfigurations>() : null;
            if (config == null || config.ProxyMode == ProxyModes.Default)
            {
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                return;
            }

            WebProxy proxy = new WebProxy(config.Address, config.Port);
            proxy.BypassProxyOnLocal = !config.UseProxyForLocalAddress;
            if (config.RequiresAuthentication)
            {
                proxy.Credentials = new NetworkCredential(config.UserName, config.Password);
            }
            WebRequest.DefaultWebProxy = proxy;
        }
    }
}
