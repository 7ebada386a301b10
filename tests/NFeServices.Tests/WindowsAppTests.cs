/*
 * Covers the Windows app layer: the TCP service, the properties-file configuration, the startup
 * registry entry, update detection in the updates folder, certificate opening, plugin discovery
 * and the guardian that restarts a program. These tests change shared static state
 * (ConfigurationManager flags, ConfigDataSource properties, the updates, temp and plugins folders,
 * the registry Run key), so each one undoes its changes in a finally block. Packages are built by
 * UpdateServicesTests.Pack from descriptors made by Descriptor, and AddPackage copies them into
 * the updates folder. FreePort supplies unused loopback ports for the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Win32;
using NFeServices.Application;
using NFeServices.UpdateServices;
using NFeServices.WindowsApp;
using NFeServices.WindowsApp.DataSources;
using Xunit;
using AppUpdateServices = NFeServices.WindowsApp.UpdateServices;
using Messages = NFeServices.WindowsApp.CertificateHandlingManager.OpenCertificateAsyncMessagesHandlerMessageTypes;

namespace NFeServices.Tests
{
    public class WindowsAppTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick a free port; the listener is stopped at once, so
        /// the port is free when returned, though another process could still take it before use.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Both ConsoleVersion and ServiceVersion get the same version, so one package is newer or
        /// older on both counts; the summary and the ".exe" entry point are derived from name and
        /// checked in the plugin test.
        /// </summary>
        private static PackageDescriptor Descriptor(string name, string version)
        {
            return new PackageDescriptor
            {
                UpdateName = name,
                Summary = "resumo de " + name,
                PluginEntryPoint = name + ".exe",
                AssemblyVersions = new AssemblyVersions
                {
                    new AssemblyVersion { AssemblyID = "ConsoleVersion", Version = version },
                    new AssemblyVersion { AssemblyID = "ServiceVersion", Version = version }
                }
            };
        }

        /// <summary>
        /// Runs body with the program's updates folder (next to mono, under Mono), then removes it
        /// and the temporary folder.
        /// </summary>
        private static void WithUpdatesFolder(Action<string> body)
        {
            string updates = ConfigurationManager.getUpdatesDirectory();
            try
            {
                body(updates);
            }
            finally
            {
                if (Directory.Exists(updates)) Directory.Delete(updates, true);
                if (Directory.Exists(ConfigurationManager.getTempDirectory())) Directory.Delete(ConfigurationManager.getTempDirectory(), true);
                // hasUpdates switches update mode on, so it is reset for the tests that follow.
                ConfigurationManager.isUpdateMode = false;
            }
        }

        /// <summary>
        /// fileName is both the copied package's name in the updates folder and the descriptor's
        /// UpdateName; it need not end in ".AppUpdate".
        /// </summary>
        private static void AddPackage(string updates, string fileName, string version)
        {
            Directory.CreateDirectory(updates);
            // File.Copy does not overwrite, so each test uses distinct file names.
            File.Copy(UpdateServicesTests.Pack(TestData.NewFolder(), Descriptor(fileName, version)), Path.Combine(updates, fileName));
        }

        [Fact]
        public void Service_AnswersTcpClientInBothFormatsAndRestarts()
        {
            int port = FreePort();
            TCPClient client = new TCPClient("127.0.0.1", port);
            object safeBytes = null;
            List<string> events = TestData.Record(() =>
            {
                Service.launch("127.0.0.1", port);
                // The default request format returns the version itself, compared below with
                // getServiceVersion.
                safeBytes = client.SendRequest("GET_SERVICE_VERSION");
            }, MessageTypes.InternalEvent);
            Assert.Equal(Service.getServiceVersion(), safeBytes);
            Assert.Contains("Obter versão do serviço", events);
            Assert.Equal(Service.getServiceVersion(), client.SendRequest("GET_SERVICE_VERSION", MessageFormats.Bytes));
            // Unknown commands come back as text starting with "ERRO:" in both formats instead of
            // failing the request.
            Assert.StartsWith("ERRO:", (string)client.SendRequest("COMANDO_DESCONHECIDO", MessageFormats.Bytes));
            Assert.StartsWith("ERRO:", (string)client.SendRequest("COMANDO_DESCONHECIDO"));
            // The running service version must not be newer than the one the update services
            // report.
            Assert.False(new AssemblyVersion { Version = Service.getServiceVersion() }.isVersionNewer(AppUpdateServices.getServiceVersion()));

            int newPort = FreePort();
            // After the restart the service answers on the new port only, so the old client's
            // request fails with a SocketException.
            Service.restartService("127.0.0.1", newPort);
            Assert.Equal(Service.getServiceVersion(), new TCPClient("127.0.0.1", newPort).SendRequest("GET_SERVICE_VERSION"));
            Assert.ThrowsAny<SocketException>(() => client.SendRequest("GET_SERVICE_VERSION"));
        }

        [Fact]
        public void LoadConfiguration_WritesDefaultsFirstThenReadsSavedValues()
        {
            string file = Path.Combine(ConfigurationManager.getAppDirectory(), "DocFiscalServices.properties");
            // Deleting the properties file forces loadConfiguration down its first-time path.
            File.Delete(file);
            try
            {
                ConfigurationManager.isFirstTime = false;
                ConfigurationManager.loadConfiguration(null);
                Assert.True(ConfigurationManager.isFirstTime);
                // With no file, loadConfiguration sets isFirstTime and writes the defaults,
                // including port 11001.
                Assert.Contains("PortaServidor=11001", File.ReadAllLines(file));
                // every message kind has its on/off and colour settings
                foreach (MessageTypes kind in Enum.GetValues(typeof(MessageTypes)))
                {
                    // Each message kind has a switch under kind + "m" and a colour under kind +
                    // "mc".
                    Assert.NotNull(ConfigDataSource.getPropertyValue(kind + "m"));
                    Assert.NotNull(ConfigDataSource.getPropertyValue(kind + "mc"));
                }

                // A saved file with a header, one line without "=" and two custom values: the bad
                // line is dropped, and keys absent from the file, such as AutoDetectIP, keep their
                // default "true".
                File.WriteAllText(file, "#configproperties\nPortaServidor=12000\nlinha sem separador\nModoProtecao=aviso\n");
                ConfigurationManager.isFirstTime = false;
                ConfigurationManager.loadConfiguration(null);
                Assert.Equal("12000", ConfigDataSource.getPropertyValue("PortaServidor"));
                Assert.Equal("aviso", ConfigDataSource.getPropertyValue("ModoProtecao"));
                Assert.Equal("true", ConfigDataSource.getPropertyValue("AutoDetectIP"));
                Assert.DoesNotContain(ConfigDataSource.Properties, item => item.ConfigurationKey.StartsWith("linha"));

                ConfigDataSource.setPropertyValue("PortaServidor", "13000");
                Assert.True(ConfigDataSource.isPropertyChanged("PortaServidor"));
                ConfigurationManager.SaveConfig();
                // SaveConfig writes the file but leaves the changed flag set; only
                // updateOriginalValues clears it.
                Assert.True(ConfigDataSource.isPropertyChanged("PortaServidor"));
                ConfigDataSource.updateOriginalValues();
                Assert.False(ConfigDataSource.isPropertyChanged("PortaServidor"));
                Assert.Contains("PortaServidor=13000", File.ReadAllLines(file));
            }
            finally
            {
                File.Delete(file);
                ConfigurationManager.isFirstTime = false;
                // The startup test shows that true removes the Run entry, so no registry value is
                // left behind.
                StartUpManager.ensureWindowsStartup(true);
            }
        }

        [Fact]
        public void ConfigurationItem_RejectsReadOnlyItemsAndValuesFailingTheirExpression()
        {
            ConfigDataSource.Initialize();
            ConfigurationItem port = ConfigDataSource.Properties.First(item => item.ConfigurationKey == "PortaServidor");
            // getValidationError returns null for an accepted value and a message otherwise: the
            // port must be digits, ModoProtecao takes any text, and a read-only item rejects every
            // value.
            Assert.Null(port.getValidationError("12000"));
            Assert.NotNull(port.getValidationError("12a"));
            Assert.Null(ConfigDataSource.Properties.First(item => item.ConfigurationKey == "ModoProtecao").getValidationError("qualquer"));
            Assert.NotNull(ConfigDataSource.Properties.First(item => item.isReadOnly).getValidationError("false"));
        }

        [Fact]
        public void StartUpManager_SetsAndRemovesTheRunEntry()
        {
            const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
            // false writes the Run entry with the quoted executable path; true removes it.
            StartUpManager.ensureWindowsStartup(false);
            Assert.Equal("\"" + Process.GetCurrentProcess().MainModule.FileName + "\"", Registry.GetValue(run, "DocFiscalServices", null));
            StartUpManager.ensureWindowsStartup(true);
            Assert.Null(Registry.GetValue(run, "DocFiscalServices", null));
        }

        [Fact]
        public void HasUpdates_OnlyForADownloadedPackageNewerThanTheRunningVersions()
        {
            WithUpdatesFolder(updates =>
            {
                // No package gives false; one older than the running versions still gives false
                // and leaves update mode off, while a newer one gives true and turns update mode
                // on.
                Assert.False(ProccessGuardManager.hasUpdates());
                AddPackage(updates, "antigo.AppUpdate", "V.0.0.0.1");
                Assert.False(ProccessGuardManager.hasUpdates());
                Assert.False(ConfigurationManager.isUpdateMode);
                AddPackage(updates, "novo.AppUpdate", "V.99.0.0.0");
                Assert.True(ProccessGuardManager.hasUpdates());
                Assert.True(ConfigurationManager.isUpdateMode);
            });
        }

        [Fact]
        public void GetUpdates_ListsOnlyAppUpdatePackagesWithTheirLocation()
        {
            WithUpdatesFolder(updates =>
            {
                AddPackage(updates, "um.AppUpdate", "V.1.0.0.0");
                // A package named ".zip" is not listed, so only ".AppUpdate" files count as
                // updates.
                AddPackage(updates, "outro.zip", "V.1.0.0.0");
                getUpdatesResponseData response = null;
                // response is read right after the call, so the test relies on the callback having
                // run before getUpdates returns.
                AppUpdateServices.getUpdates(AppUpdateServices.getConsoleVersion(), AppUpdateServices.getServiceVersion(), true, new List<string>(), data => response = data);
                Assert.Null(response.Error);
                PackageDescriptor package = Assert.Single(response.UpdateData);
                Assert.Equal("um.AppUpdate", package.UpdateName);
                // PackageLocation is filled with the package's full path in the updates folder.
                Assert.Equal(Path.Combine(updates, "um.AppUpdate"), package.PackageLocation);
            });
        }

        [Fact]
        public void OpenCertificate_SignsATestDocumentOrReportsTheFailure()
        {
            List<Messages> results = new List<Messages>();
            CertificateHandlingManager.OpenCertificate(TestData.Certificate, (message, type) => results.Add(type));
            // A certificate with a private key yields exactly one Info message.
            Assert.Equal(Messages.Info, Assert.Single(results));

            X509Certificate2 noKey = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "nokey.cer"));
            // The key-less certificate is put in the internal store under its serial number before
            // opening; its one failure message contains "Sem chave".
            NFeUtils.addCertificateToInternalStore(noKey.SerialNumber, noKey);
            List<string> failures = new List<string>();
            CertificateHandlingManager.OpenCertificate(noKey, (message, type) => { if (type != Messages.Info) failures.Add(message); });
            Assert.Contains("Sem chave", Assert.Single(failures));
        }

        [Fact]
        public void LoadPluginData_ReadsEachPluginFolderDescriptor()
        {
            string plugins = ConfigurationManager.getPluginsDirectory();
            string folder = Path.Combine(plugins, "meu");
            try
            {
                // Extracts a package into plugins/meu; "vazio" has no descriptor and is skipped
                // without a warning, while "quebrado" has broken XML and gives exactly one
                // warning.
                new PackageServices().extractPackage(UpdateServicesTests.Pack(TestData.NewFolder(), Descriptor("meu", "V.1.2.0.0")), folder, null);
                Directory.CreateDirectory(Path.Combine(plugins, "vazio"));
                Directory.CreateDirectory(Path.Combine(plugins, "quebrado"));
                File.WriteAllText(Path.Combine(plugins, "quebrado", "Package.Descriptor"), "<PackageDescriptor");

                List<string> warnings = TestData.Record(PluginServices.LoadPluginData, MessageTypes.Warning);
                PluginData plugin = Assert.Single(PluginServices.PluginData);
                Assert.Equal("meu", plugin.PluginName);
                Assert.Equal("resumo de meu", plugin.PluginDescription);
                // EntryPoint joins the plugin folder with the descriptor's PluginEntryPoint.
                Assert.Equal(Path.Combine(folder, "meu.exe"), plugin.EntryPoint);
                // Versions are returned as "ID=Version" strings, in the descriptor's order.
                Assert.Equal(new[] { "ConsoleVersion=V.1.2.0.0", "ServiceVersion=V.1.2.0.0" }, PluginServices.getInstaledPluginsVersionInfo());
                Assert.Contains("quebrado", Assert.Single(warnings));
            }
            finally
            {
                Directory.Delete(plugins, true);
            }
        }

        [Fact]
        public void Guardian_StartsTheExecutableAgainAfterTheWatchedProcessEnds()
        {
            string folder = TestData.NewFolder();
            string marker = Path.Combine(folder, "reiniciado");
            string executable = Path.Combine(folder, "reiniciar.sh");
            // The script only creates the marker file; chmod makes it executable so Process.Start
            // can run it.
            File.WriteAllText(executable, "#!/bin/sh\ntouch " + marker + "\n");
            Process.Start("chmod", "+x " + executable).WaitForExit();
            try
            {
                string guardianExecutable = ProccessGuardManager.compileGuardian();
                Process watched = Process.Start("sleep", "2");
                // The guardian gets the watched process id, the quoted executable path and the
                // "silencioso" argument.
                Process guardian = Process.Start(guardianExecutable, string.Format("{0} \"{1}\" silencioso", watched.Id, executable));
                Thread.Sleep(1000);
                // After one second the two-second sleep is still running and no marker exists, so
                // the guardian has not restarted anything early.
                Assert.False(watched.HasExited || File.Exists(marker));
                Assert.True(guardian.WaitForExit(30000));
                // The restarted script runs on its own, so the marker is polled for up to ten
                // seconds after the guardian exits.
                for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
                Assert.True(File.Exists(marker));

                ConfigDataSource.Initialize();
                ProccessGuardManager.StartGuardian();
                Process started = ProccessGuardManager.guardianProcess;
                Assert.False(started.HasExited);
                ProccessGuardManager.shutdownGuardianProcess();
                Assert.True(started.HasExited);
            }
            finally
            {
                // Shuts the guardian down here as well, so a failed assert does not leave it
                // running.
                ProccessGuardManager.shutdownGuardianProcess();
                Directory.Delete(ConfigurationManager.getTempDirectory(), true);
            }
        }
    }
}
