/*
 * Adds or removes the current user's Run registry entry that starts this executable at logon.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace NFeServices.WindowsApp
{
    internal static class StartUpManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string EntryName = "DocFiscalServices";

        /// <summary>
        /// Registers the running executable to start with Windows, or with remove deletes that entry.
        /// </summary>
        internal static void ensureWindowsStartup(bool remove)
        {
            // CreateSubKey opens the key, creating it when absent.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (remove)
                {
                    // false: no error when the entry is already gone.
                    key.DeleteValue(EntryName, false);
                }
                else
                {
                    // Quotes keep a path with spaces as a single command.
                    key.SetValue(EntryName, "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
                }
            }
        }
    }
}
