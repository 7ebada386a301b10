/*
 * Holds proxy settings that XmlSerializer writes to proxy.settings beside the running executable.
 * The clear-text Password is kept out of the XML. ProtectedPassword is written under the element
 * name Password instead, protected with Windows DPAPI for the current user. Save writes the file
 * and then calls WebServicesUtil.loadProxyConfig.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System;
using System.Security.Cryptography;
using System.Text;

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

        [XmlIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Password as proxy.settings holds it: protected for the current Windows user; a password
        /// saved earlier in plain text is still read.
        /// </summary>
        [XmlElement("Password")]
        public string ProtectedPassword
        {
            // Null stays null. Otherwise the UTF-8 bytes are protected and Base64-encoded, so only
            // the same Windows user can read them back.
            get { return Password == null ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser)); }
            set
            {
                // A value that isn't Base64 or fails to unprotect, such as plain text or data
                // protected by another user, is kept as the password itself.
                try { Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
                catch (FormatException) { Password = value; }
                catch (CryptographicException) { Password = value; }
            }
        }

        public void Save()
        {
            try
            {
                // Resolved from the process's main module, so the file's location does not depend
                // on the current directory.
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
