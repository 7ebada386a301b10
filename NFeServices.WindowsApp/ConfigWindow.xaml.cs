/*
 * Shows the configuration properties in an editable grid and saves them when the user confirms.
 * Each committed cell edit is checked by its item before it is accepted. On save, the handler may
 * first replace the server address with a detected one, then writes the configuration. It then
 * compares the endpoint and process-protection properties against their original values and offers
 * a service restart or refreshes the guardian process. The proxy button reads proxy settings from
 * an XML file beside the application and opens them in a separate modal dialog.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using NFeServices.Application;
using NFeServices.WindowsApp.DataSources;

namespace NFeServices.WindowsApp
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : Window
    {
        /// <summary>
        /// When true, saving skips both the restart prompt and the guardian refresh; writing the
        /// file and the startup setting still run.
        /// </summary>
        public bool isFirsTime { get; set; }
        public ConfigWindow()
        {
            InitializeComponent();
            // The grid edits the same shared property items that the save handler later reads and
            // compares.
            configGrid.ItemsSource = ConfigDataSource.Properties;
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any value other than exactly "false", including null, triggers detection; it
                // runs before SaveConfig so the detected address is written too.
                if (ConfigDataSource.getPropertyValue("AutoDetectIP") != "false")
                {
                    ConfigDataSource.setPropertyValue("EnderecoServidor", Utils.detectIPAddress());
                }

                ConfigurationManager.SaveConfig();
                STDout.WriteMessage("As configurações foram salvas com sucesso",
                    MessageTypes.Information);
                // Both flags are read before updateOriginalValues runs, so they compare the edited
                // values with the originals held until that call.
                bool endPointChanged = ConfigDataSource.isPropertyChanged("EnderecoServidor")
                    || ConfigDataSource.isPropertyChanged("PortaServidor");
                bool processConfigChanged = ConfigDataSource.isPropertyChanged("HabilitarProtecaoProcesso") ||
                    ConfigDataSource.isPropertyChanged("ModoProtecao");

                ConfigDataSource.updateOriginalValues();
                if (!isFirsTime)
                {
                    if (endPointChanged)
                        if (MessageBox.Show("As alterações das propriedades \"EnderecoServidor\" e \"PortaServidor\" só fazem efeito após a reinicialização do serviço.\nDeseja reiniciar o serviço agora? ", "Atenção",
                                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        {
                            // A non-numeric port makes int.Parse throw; the catch below then
                            // reports a failure even though the file was already saved.
                            NFeServices.Application.Service.restartService(ConfigDataSource.getPropertyValue("EnderecoServidor"),
                                int.Parse(ConfigDataSource.getPropertyValue("PortaServidor")));
                        }
                }

                if (!isFirsTime)
                {
                    if (processConfigChanged)
                    {
                        // The raw string values of both properties are passed on unchanged.
                        ProccessGuardManager.refreshGuardianProccess(ConfigDataSource.getPropertyValue("HabilitarProtecaoProcesso"),
                            ConfigDataSource.getPropertyValue("ModoProtecao"));
                    }

                }

                // The argument is true only when IniciarComWindows is exactly "false"; any other
                // or missing value passes false.
                StartUpManager.ensureWindowsStartup((ConfigDataSource.getPropertyValue("IniciarComWindows") == "false"));

                // Reached only when every step succeeded; after an exception DialogResult stays
                // unset and the window stays open.
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                // The message goes to the log and the user, while the stack trace goes to the log
                // only as debug data.
                STDout.WriteMessage("Falha gravando o arquivo de configurações: " + ex.Message,
                        MessageTypes.Critical);
                STDout.WriteMessage("StackTrace: \n" + ex.StackTrace,
                        MessageTypes.DebugData);
                MessageBox.Show("Falha gravando o arquivo de configurações: " + ex.Message,
                        "Erro",
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            ConfigurationItem item = e.Row.Item as ConfigurationItem;
            TextBox editor = e.EditingElement as TextBox;
            // Only committed edits of ConfigurationItem rows through a TextBox are checked;
            // cancelled edits and other editors pass through unchanged.
            if (e.EditAction != DataGridEditAction.Commit || item == null || editor == null)
                return;

            // A read-only item, or a value that fails the item's expression, stays in edit mode
            // until it is corrected or undone with Esc.
            string error = item.getValidationError(editor.Text);
            if (error != null)
            {
                e.Cancel = true;
                MessageBox.Show(error + "\nCorrija o valor ou pressione Esc para desfazer a alteração.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            var config = LoadProxyConfigurations();
            var proxyWindow = new ProxyConfig();
            proxyWindow.ProxyConfigurations = config;
            // The dialog gets the loaded settings; its result is not read here.
            proxyWindow.ShowDialog();
        }

        private ProxyConfigurations LoadProxyConfigurations()
        {
            var proxyConfigurations = new ProxyConfigurations();
            // This Default-mode object is returned when the file is missing or cannot be read or
            // converted.
            proxyConfigurations.ProxyMode = ProxyModes.Default;
            try
            {
                string configFilePath = Path.Combine(ConfigurationManager.getAppDirectory(), "proxy.settings");

                if (File.Exists(configFilePath))
                {
                    XDocument configXml = XDocument.Load(configFilePath);
                    return configXml.toObject<ProxyConfigurations>();
                }

                return proxyConfigurations;
            }
            catch (System.Exception e)
            {
                // Load failures are logged only as information, and the caller silently receives
                // the defaults.
                STDout.WriteMessage("Não foi possível carregar as configurações de proxy: " + e.Message,
                        MessageTypes.Information);
                return proxyConfigurations;
            }

        }
    }
}
