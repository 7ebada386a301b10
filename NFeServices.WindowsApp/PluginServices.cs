/*
 * Scans the plug-ins folder, turns each readable package descriptor into a PluginData entry, and
 * publishes the list in one assignment. getInstaledPluginsVersionInfo then flattens those entries
 * into AssemblyID=Version strings, which hasUpdates passes to the update search. A descriptor that
 * cannot be read drops only its own plug-in, with a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using NFeServices.Application;
using NFeServices.UpdateServices;

namespace NFeServices.WindowsApp
{
    public class PluginData
    {
        public string PluginName { get; set; }
        public string PluginDescription { get; set; }
        /// <summary>
        /// Set by LoadPluginData to the plug-in folder joined with the descriptor's
        /// PluginEntryPoint.
        /// </summary>
        public string EntryPoint { get; set; }
        public AssemblyVersions AssemblyVersions { get; set; }
    }

    internal static class PluginServices
    {
        /// <summary>
        /// The installed plug-ins; null until LoadPluginData runs.
        /// </summary>
        internal static List<PluginData> PluginData { get; private set; }

        /// <summary>
        /// Each subfolder of the plugins folder that holds a Package.Descriptor is one plug-in.
        /// </summary>
        internal static void LoadPluginData()
        {
            // Filled locally and assigned at the end, so PluginData is never seen half built; a
            // missing plug-ins folder leaves it an empty list rather than null.
            List<PluginData> plugins = new List<PluginData>();
            string pluginsDirectory = ConfigurationManager.getPluginsDirectory();
            if (Directory.Exists(pluginsDirectory))
            {
                foreach (string folder in Directory.GetDirectories(pluginsDirectory))
                {
                    string descriptorFile = Path.Combine(folder, "Package.Descriptor");
                    if (!File.Exists(descriptorFile))
                        continue;
                    // Loading or mapping a bad descriptor throws here, so only that folder is
                    // skipped and the scan goes on.
                    try
                    {
                        PackageDescriptor descriptor = XDocument.Load(descriptorFile).toObject<PackageDescriptor>();
                        plugins.Add(new PluginData()
                        {
                            PluginName = descriptor.UpdateName,
                            PluginDescription = descriptor.Summary,
                            EntryPoint = Path.Combine(folder, descriptor.PluginEntryPoint),
                            AssemblyVersions = descriptor.AssemblyVersions
                        });
                    }
                    catch (Exception ex)
                    {
                        STDout.WriteMessage(string.Format("não foi possível ler o complemento {0}: {1}", Path.GetFileName(folder), ex.Message), MessageTypes.Warning);
                    }
                }
            }
            PluginData = plugins;
        }

        /// <summary>
        /// One "AssemblyID=Version" string for each assembly version of each loaded plug-in.
        /// </summary>
        internal static List<string> getInstaledPluginsVersionInfo()
        {
            List<string> versions = new List<string>();
            // Before LoadPluginData runs, the result is an empty list.
            if (PluginData != null)
            {
                foreach (PluginData plugin in PluginData)
                {
                    if (plugin.AssemblyVersions == null)
                        continue;
                    foreach (AssemblyVersion version in plugin.AssemblyVersions)
                    {
                        // An AssemblyID of A with Version 2.1 gives "A=2.1".
                        versions.Add(version.AssemblyID + "=" + version.Version);
                    }
                }
            }
            return versions;
        }
    }
}
