/*
 * Quick-access window that reopens the console, opens configuration or shuts everything down after
 * a confirmation prompt. Its handlers act on mainWindow, which its creator must assign.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Tela de Acesso Rapido
    /// </summary>
    public partial class fastAccessWindow : Window
    {
        /// <summary>
        /// Janela principal do DocFiscals (Consola)
        /// </summary>
        public MainWindow mainWindow { get; set; }

        public fastAccessWindow()
        {
            InitializeComponent();
        }

        private void exitApp(object sender, RoutedEventArgs e)
        {
            // The icon is disposed and isExiting set before Close is called, so the main window's
            // close handling already sees the flag.
            mainWindow.DisposeIcon();
            mainWindow.isExiting = true;
            mainWindow.Close();
            this.Close();
        }

        private void sair_click(object sender, EventArgs e)
        {
            string confirmationMessage = "\r\n" +
                "A falta deste serviço implica na interrupção dos seguintes serviços:\r\n" +
                "- Assinatura de documentos eletrônicos\r\n" +
                "- Envio de documentos eletrônicos\r\n" +
                "\r\n" +
                "Sem estes serviços o faturamento de sua empresa será interrompido quando utilizados certificados instalados no Windows\r\n" +
                "\r\n" +
                "Confirma o encerramento deste serviço?\r\n";

            // Only a Yes answer proceeds; No leaves every service running.
            if (MessageBox.Show(confirmationMessage, "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // The guardian process is stopped first, then both windows close, then the
                // application shuts down.
                ProccessGuardManager.shutdownGuardianProcess();
                // Null arguments are passed because exitApp ignores sender and event data.
                exitApp(null, null);
                System.Windows.Application.Current.Shutdown();
            }
        }

        private void console_click(object sender, EventArgs e)
        {
            // Without an assigned main window the click does nothing.
            if (mainWindow == null)
                return;

            mainWindow.Show();
            mainWindow.Activate();
            // Setting Normal restores the window if it was minimized.
            mainWindow.WindowState = WindowState.Normal;
        }

        private void menuItemButton_Click(object sender, EventArgs e)
        {
            ConfigWindow frmWindow = new ConfigWindow();
            // A new dialog is created on each click, and ShowDialog blocks until it closes.
            frmWindow.ShowDialog();
        }
    }
}
