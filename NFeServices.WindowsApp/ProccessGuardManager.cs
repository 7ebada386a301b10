using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using NFeServices.Application;
using NFeServices.WindowsApp.DataSources;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// The process guardian: a small program, compiled at run time from Resources.ProcessGuardianCode,
    /// that starts the console again when it ends.
    /// </summary>
    internal static class ProccessGuardManager
    {
        internal static Process guardianProcess;

        internal static void StartGuardian()
        {
            refreshGuardianProccess(ConfigDataSource.getPropertyValue("HabilitarProtecaoProcesso"), ConfigDataSource.getPropertyValue("ModoProtecao"));
        }

        /// <summary>
        /// Ends the running guardian, then starts a new one with these settings when enabled is
        /// "true". A failure is logged, never thrown.
        /// </summary>
        internal static void refreshGuardianProccess(string enabled, string mode)
        {
            try
            {
                shutdownGuardianProcess();
                if (enabled == "true")
                {
                    Process current = Process.GetCurrentProcess();
                    guardianProcess = Process.Start(compileGuardian(), string.Format("{0} \"{1}\" \"{2}\"", current.Id, current.MainModule.FileName, mode));
                    STDout.WriteMessage("guardião de processos iniciado (modo " + mode + ")", MessageTypes.InternalEvent);
                }
            }
            catch (Exception ex)
            {
                STDout.WriteMessage("Não foi possível iniciar o guardião de processos: " + ex.Message, MessageTypes.Warning);
            }
        }

        /// <summary>
        /// Ends the guardian this console started, so that the user's own exit is not undone.
        /// </summary>
        internal static void shutdownGuardianProcess()
        {
            if (guardianProcess != null && !guardianProcess.HasExited)
            {
                guardianProcess.Kill();
                guardianProcess.WaitForExit();
            }
            guardianProcess = null;
        }

        /// <summary>
        /// Compiles the guardian into the temporary folder and returns the executable's path.
        /// </summary>
        internal static string compileGuardian()
        {
            string executable = Path.Combine(ConfigurationManager.getTempDirectory(true), string.Format("ProcessGuardian{0}.exe", Process.GetCurrentProcess().Id));
            CompilerParameters parameters = new CompilerParameters(new[] { "System.dll", "System.Windows.Forms.dll" }, executable);
            parameters.GenerateExecutable = true;
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, Properties.Resources.ProcessGuardianCode);
                if (results.Errors.HasErrors)
                {
                    throw new Exception(results.Errors[0].ToString());
                }
            }
            return executable;
        }

        /// <summary>
        /// True when a downloaded update is newer than this console or its service; then sets
        /// ConfigurationManager.isUpdateMode. Errors are logged by getUpdates and mean false.
        /// </summary>
        internal static bool hasUpdates()
        {
            bool found = false;
            UpdateServices.getUpdates(UpdateServices.getConsoleVersion(), UpdateServices.getServiceVersion(), true, PluginServices.getInstaledPluginsVersionInfo(), data =>
            {
                if (data.Error == null)
                {
                    found = data.UpdateData.Exists(UpdateServices.hasNewerVersion);
                }
            });
            ConfigurationManager.isUpdateMode = found;
            return found;
        }
    }
}
