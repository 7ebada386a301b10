/*
 * Loads and saves application settings as a "key=value" text file beside the executable and hands
 * them to ConfigDataSource. It also builds the fixed subfolder paths the app uses.
 * loadConfiguration must run first because it sets the file path that SaveConfig writes to. A
 * missing file leads to default values, a first-run flag and an immediate save, while a read error
 * falls back to defaults and is reported through the callback.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using NFeServices.WindowsApp.DataSources;

namespace NFeServices.WindowsApp
{
    internal static class ConfigurationManager
    {
        private static string _configPath;
        public static bool isFirstTime { get; set; }
        /// <summary>
        /// Whichever branch runs, ConfigDataSource is initialised before the startup setting is
        /// read below.
        /// </summary>
        public static void loadConfiguration(LoadConfigurationErrorsDelegate errorsHandler)
        {
            _configPath = Path.Combine(ConfigurationManager.getAppDirectory(),"DocFiscalServices.properties");
            if (File.Exists(_configPath))
            {
                ReadAndInitializeConfig(errorsHandler);
            }
            else
            {
                ConfigDataSource.Initialize();
                // The flag is set before saving so that SaveConfig swallows a write failure on
                // this first run instead of throwing.
                isFirstTime = true;
                SaveConfig();
            }

            // Runs on every load. It passes whether IniciarComWindows currently equals the exact
            // string "false".
            StartUpManager.ensureWindowsStartup(ConfigDataSource.getPropertyValue("IniciarComWindows") == "false");
        }

        private static void ReadAndInitializeConfig(LoadConfigurationErrorsDelegate errorsHandler)
        {
            try
            {
                using (StreamReader sr = new StreamReader(_configPath))
                {
                    ConfigurationData data = new ConfigurationData();
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // Lines starting with "#" are comments, such as the header written by
                        // SaveConfig.
                        if (!line.StartsWith("#"))
                        {
                            string[] keyValuePair = line.Split('=');
                            // Only lines with exactly one '=' are kept. For example "a=b=c" splits
                            // into three parts and is skipped, as is a line with no '='.
                            if (keyValuePair.Length == 2)
                            {
                                data.Add(new ConfigurationItem(keyValuePair[0].Trim(), keyValuePair[1].Trim()));
                            }
                        }
                    }
                    ConfigDataSource.Initialize(data);
                }
            }
            catch (Exception ex)
            {
                // On any read error, previously parsed items are discarded and defaults are used
                // before the error is passed to the optional handler.
                ConfigDataSource.Initialize();
                if (errorsHandler != null)
                {
                    errorsHandler(ex);
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file from ConfigDataSource.Properties, a header line first and then
        /// one "key=value" line per item, written as UTF-8. Comments and skipped lines from the old
        /// file are not kept.
        /// </summary>
        public static void SaveConfig()
        {
            try
            {
                StringBuilder newConfigString = new StringBuilder();
                newConfigString.AppendFormat("#configproperties\n");
                foreach (var item in ConfigDataSource.Properties)
                {
                    newConfigString.AppendFormat("{0}={1}\n", item.ConfigurationKey, item.ConfigurationValue);
                }

                using (FileStream fs = new FileStream(_configPath, FileMode.Create))
                {
                    byte[] data = Encoding.UTF8.GetBytes(newConfigString.ToString());
                    fs.Write(data, 0, data.Length);
                    fs.Close();
                }
            }
            catch (Exception)
            {
                // Write errors are swallowed only while isFirstTime is true, and are rethrown
                // otherwise.
                if (!isFirstTime)
                {
                    throw;
                }
            }
        }

        public static string getAppDirectory()
        {
            // The folder of the running process's main executable. Every directory helper below is
            // built on it.
            return System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        }

        public static bool isUpdateMode
        {
            get;
            set;
        }

        internal static string getUpdatesDirectory()
        {
            return Path.Combine(ConfigurationManager.getAppDirectory(), "updates");
        }

        internal static string getBKPDirectory()
        {
            return Path.Combine(ConfigurationManager.getAppDirectory(), "backup");
        }

        internal static string getPluginsDirectory()
        {
            return Path.Combine(ConfigurationManager.getAppDirectory(), "plugins");
        }

        public delegate void LoadConfigurationErrorsDelegate(Exception ex);

        internal static string getTempDirectory(bool ensure=false)
        {
            string tempDir = Path.Combine(ConfigurationManager.getAppDirectory(), "temporary");
            // The folder is created only when ensure is true, so callers that only need the path
            // cause no disk change.
            if(ensure && !Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            return tempDir;
        }

        internal static string getTempFileName()
        {
            // Produces a name like "{guid}.temporary" inside the temporary folder, which is
            // created first if needed.
            return Path.Combine(ConfigurationManager.getTempDirectory(true), string.Format("{0}{1}{2}.temporary", "{", Guid.NewGuid(), "}"));
        }
    }
}
