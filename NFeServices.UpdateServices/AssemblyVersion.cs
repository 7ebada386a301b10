using System;

namespace NFeServices.UpdateServices
{
    /// <summary>
    /// Holds an assembly identifier and its four-part version string, optionally prefixed with
    /// "V.".
    /// </summary>
    public class AssemblyVersion
    {
        public string AssemblyID
        {
            get;
            set;
        }
        public string Version
        {
            get;
            set;
        }
        /// <summary>
        /// True only when this instance's version is strictly greater than the given one; equal
        /// versions return false.
        /// </summary>
        public bool isVersionNewer(string version)
        {
            string otherVersion = version.Replace("V.", "");
            string thisVersion = this.Version.Replace("V.", "");
            return this.getVersionAsDecimal(thisVersion) > this.getVersionAsDecimal(otherVersion);
        }
        private decimal getVersionAsDecimal(string version)
        {
            string[] parts = version.Split('.');
            // Anything other than exactly four dot-separated parts throws, including an empty
            // string.
            if (parts.Length != 4)
            {
                throw new Exception("Formato da versão incorreto.");
            }
            // Each part is a digit group of its own (assembly version parts stay below
            // 100000), so the parts are compared numerically, one after the other.
            decimal value = 0;
            foreach (string part in parts)
            {
                value = value * 100000 + decimal.Parse(part);
            }
            return value;
        }
    }
}
