/*
 * Starts the WPF application only when no other process with the same name is running. A second
 * copy shows an information message and shuts down, while the first calls
 * ProccessGuardManager.hasUpdates before normal startup continues.
 */
using System.Diagnostics;
using System.Windows;
using NFeServices.Application;
using System.Timers;

namespace NFeServices.WindowsApp
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            //Check if already running:
            Process current = Process.GetCurrentProcess();
            var p = Process.GetProcessesByName(current.ProcessName);
            // The name lookup also returns this process, so more than one entry means another copy
            // is already running.
            if (p.Length > 1)
            {
                MessageBox.Show("Esta aplicação já está em execução. Você pode acessá-la através do atalho que se encontra na área de notificação (System tray) ao " +
                    "lado do relógio do Windows.", "DocFiscalServices", MessageBoxButton.OK, MessageBoxImage.Information);
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                ProccessGuardManager.hasUpdates();
                base.OnStartup(e);
            }
        }
    }
}
