/*
 * Collects update package descriptors and compares versions for the update window. getUpdates
 * reads a descriptor from each .AppUpdate file in the updates directory and passes the resulting
 * list, or the caught exception, to a callback. getUpdatesAsync runs the same work asynchronously
 * through the delegate's BeginInvoke. For each package, the descriptor is extracted to a temporary
 * file, loaded as XML into a PackageDescriptor and tagged with the package's own path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NFeServices.UpdateServices;
using System.IO;
using System.Xml.Linq;
using NFeServices.Application;

namespace NFeServices.WindowsApp
{
    internal static class UpdateServices
    {

        public static string getConsoleVersion()
        {
            // Version.ToString(4) always yields four parts, so version 1.2 gives "V.1.2.0.0".
            return "V." + Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
        }

        public static string getServiceVersion()
        {
            return Service.getServiceVersion();
        }

        internal static void getUpdatesAsync(string consoleVersion, string serviceVersion, bool LocalOnly, List<string> pluginInfoVersion, getUpdatesResponseDelegate callback)
        {
            NFeServices.Application.STDout.generalPurposeDelegate del = () =>
                {
                    getUpdates(consoleVersion, serviceVersion, LocalOnly, pluginInfoVersion, callback);
                };
            // The callback therefore runs off the caller's thread, and UI callers must marshal
            // back to their dispatcher, as UpdateWindow does.
            del.BeginInvoke(null, null);
        }

        internal static void getUpdates(string consoleVersion, string serviceVersion, bool LocalOnly, List<string> pluginInfoVersion, getUpdatesResponseDelegate callback)
        {
            try
            {
                var updateData = new List<PackageDescriptor>();
                getDownloadedUpdates(updateData);
                if (!LocalOnly)
                    getOnlineUpdates(updateData);
                if (callback != null)
                {
                    callback(new getUpdatesResponseData { UpdateData = updateData });
                }
            }
            catch (Exception ex)
            {
                STDout.WriteMessage("Erro obtendo atualizações: " + ex, MessageTypes.Critical);
                // When a callback is given, the failure is delivered in Error rather than thrown;
                // without one, the exception is logged and then rethrown.
                if (callback != null)
                    callback(new getUpdatesResponseData { Error = ex });
                else
                    throw ex;

            }
        }

        private static void getOnlineUpdates(List<PackageDescriptor> updateData)
        {
        }

        private static void getDownloadedUpdates(List<PackageDescriptor> updateDataList)
        {
            // Only files with the .AppUpdate extension are read. Directory.GetFiles throws when
            // the directory is missing, and getUpdates catches and reports that exception.
            var packages = Directory.GetFiles(ConfigurationManager.getUpdatesDirectory(), "*.AppUpdate");
            foreach (var package in packages)
            {
                var pck = readUpdateInfo(package);
                // A null descriptor is logged as a warning and skipped. Exceptions from
                // readUpdateInfo instead propagate and abort the whole scan.
                if (pck != null)
                    updateDataList.Add(pck);
                else
                    STDout.WriteMessage(string.Format("não foi possível ler o pacote de atualização {0}. Isto pode ser causado por uma corrupção no arquivo", Path.GetFileName(package)), MessageTypes.Warning);
            }
        }

        private static PackageDescriptor readUpdateInfo(string packageFile)
        {
            try
            {
                string tempFile = ConfigurationManager.getTempFileName();

                PackageServices serv = new PackageServices();
                serv.extractPackageDescriptorFile(packageFile, tempFile);

                // When extraction left no temporary file, null is returned so the caller skips
                // this package.
                if (File.Exists(tempFile))
                {
                    PackageDescriptor descriptor = XDocument.Load(tempFile).toObject<PackageDescriptor>();
                    File.Delete(tempFile);
                    // Links the descriptor to the .AppUpdate file it was read from.
                    descriptor.PackageLocation = packageFile;
                    return descriptor;
                }
                else
                    return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal static bool hasNewerVersion(PackageDescriptor packageDescriptor)
        {
            var cver = packageDescriptor.AssemblyVersions.Find(ver => ver.AssemblyID == "ConsoleVersion");
            var sver = packageDescriptor.AssemblyVersions.Find(ver => ver.AssemblyID == "ServiceVersion");
            var consoleVersion = UpdateServices.getConsoleVersion();
            var serviceVersion = UpdateServices.getServiceVersion();

            // Returns true when isVersionNewer holds for either the package's ConsoleVersion entry
            // against the running console or its ServiceVersion entry against the service; the
            // versions being compared are "V."-prefixed strings.
            return cver.isVersionNewer(consoleVersion) || sver.isVersionNewer(serviceVersion);
        }

        internal static PackageDescriptor getNewerPackage(PackageDescriptor Package1, PackageDescriptor Package2)
        {
            return Package2;
        }
    }
}
